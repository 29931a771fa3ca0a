// Stand-in for Android.Content.SharedPreferences (Mono.Android): the preferences file shared_prefs/NAME.xml under the device's data folder (Android's own format).
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Android.Content
{
	internal class SharedPreferences : Java.Lang.Object, ISharedPreferences
	{
		readonly string path;

		SharedPreferences(string path)
		{
			this.path = path;
		}

		// PreferenceManager.GetDefaultSharedPreferences opens PACKAGE_preferences
		internal static ISharedPreferences Open(string name)
		{
			return new SharedPreferences(Path.Combine(Context.Folder("shared_prefs"), name + ".xml"));
		}

		public string GetString(string key, string defValue)
		{
			if (!File.Exists(path))
				return defValue;
			var entry = XDocument.Load(path).Root.Elements("string").FirstOrDefault(e => (string)e.Attribute("name") == key);
			return entry != null ? entry.Value : defValue;
		}
	}
}
