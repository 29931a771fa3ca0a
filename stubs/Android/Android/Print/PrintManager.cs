// Stand-in for Android.Print.PrintManager (Mono.Android): the app only names this namespace in using lines.
using System;

namespace Android.Print
{
	internal class PrintManager
	{
	}
}
