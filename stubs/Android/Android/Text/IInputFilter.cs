// Stand-in for Android.Text.IInputFilter (Mono.Android), written from the app's calls.
using System;

namespace Android.Text
{
	public interface IInputFilter
	{
	}
}
