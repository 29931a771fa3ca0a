// Stand-in for Android.Widget.ISpinnerAdapter (Mono.Android): an adapter for a Spinner.
using System;

namespace Android.Widget
{
	public interface ISpinnerAdapter : IAdapter
	{
	}
}
