// Stand-in for Android.OS.Message (Mono.Android): a message for a Handler (the app only names it in a using alias).
using System;

namespace Android.OS
{
	public sealed class Message : Java.Lang.Object
	{
	}
}
