// Stand-in for Android.Views.InputMethods.InputMethodManager (Mono.Android): the app only names this namespace in using lines.
using System;

namespace Android.Views.InputMethods
{
	internal class InputMethodManager
	{
	}
}
