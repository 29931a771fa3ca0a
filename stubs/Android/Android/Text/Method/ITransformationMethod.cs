// Stand-in for Android.Text.Method.ITransformationMethod (Mono.Android): how a TextView shows its text.
using System;

namespace Android.Text.Method
{
	public interface ITransformationMethod
	{
	}
}
