// Stand-in for Android.Views.IWindowManager (Mono.Android): the window manager; the app asks it for the display.
using System;

namespace Android.Views
{
	public interface IWindowManager
	{
		Display DefaultDisplay { get; }
	}
}
