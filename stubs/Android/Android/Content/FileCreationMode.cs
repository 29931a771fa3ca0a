// Stand-in for Android.Content.FileCreationMode (Mono.Android): mode of preferences files.
using System;

namespace Android.Content
{
	public enum FileCreationMode
	{
		Private = 0
	}
}
