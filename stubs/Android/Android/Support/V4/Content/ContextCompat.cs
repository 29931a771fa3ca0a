// Stand-in for Android.Support.V4.Content.ContextCompat (Mono.Android): the app only names this namespace in using lines.
using System;

namespace Android.Support.V4.Content
{
	internal class ContextCompat
	{
	}
}
