// Stand-in for Android.OS.Storage.StorageManager (Mono.Android): the app only names this namespace in using lines.
using System;

namespace Android.OS.Storage
{
	internal class StorageManager
	{
	}
}
