// Stand-in for Android.Content.ISharedPreferences (Mono.Android): named settings kept in a file of the device's data folder.
using System;

namespace Android.Content
{
	public interface ISharedPreferences
	{
		string GetString(string key, string defValue);
	}
}
