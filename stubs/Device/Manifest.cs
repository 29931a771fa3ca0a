// The device's reading of the app's Properties/AndroidManifest.xml: package, version and launcher activity.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Device
{
	public class Manifest
	{
		static readonly XNamespace Android = "http://schemas.android.com/apk/res/android";

		public string Package { get; private set; }

		public string VersionName { get; private set; }

		// the activity with the MAIN action and the LAUNCHER category
		public string Launcher { get; private set; }

		public static Manifest Read(string path)
		{
			var root = XDocument.Load(path).Root;
			// Only activity elements are searched, not activity-alias, which Android also accepts
			// as a launcher.
			var launcher = root.Descendants("activity").FirstOrDefault(a => a.Descendants("intent-filter").Any(f =>
				f.Elements("action").Any(e => (string)e.Attribute(Android + "name") == "android.intent.action.MAIN") &&
				f.Elements("category").Any(e => (string)e.Attribute(Android + "name") == "android.intent.category.LAUNCHER")));
			return new Manifest
			{
				Package = (string)root.Attribute("package"),
				VersionName = (string)root.Attribute(Android + "versionName"),
				Launcher = launcher != null ? (string)launcher.Attribute(Android + "name") : null
			};
		}

		// "CalbeRix.SplashActivity", ".SplashActivity" or "calberix.SplashActivity" → the class in the app
		public Type LauncherType(Assembly app)
		{
			var name = Launcher.StartsWith(".") ? Package + Launcher : Launcher;
			var types = app.GetTypes();
			// Compares case-insensitively, then by simple class name alone, while Android resolves
			// the class name exactly.
			return types.FirstOrDefault(t => string.Equals(t.FullName, name, StringComparison.OrdinalIgnoreCase))
				?? types.FirstOrDefault(t => t.Name == name.Substring(name.LastIndexOf('.') + 1));
		}

		// 002_DordeZo/Properties/AndroidManifest.xml, walking up from where the device runs
		public static string Find()
		{
			for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
			{
				var path = Path.Combine(dir.FullName, "002_DordeZo", "Properties", "AndroidManifest.xml");
				if (File.Exists(path))
					return path;
			}
			for (var dir = new DirectoryInfo(Directory.GetCurrentDirectory()); dir != null; dir = dir.Parent)
			{
				var path = Path.Combine(dir.FullName, "002_DordeZo", "Properties", "AndroidManifest.xml");
				if (File.Exists(path))
					return path;
			}
			throw new FileNotFoundException("002_DordeZo/Properties/AndroidManifest.xml not found");
		}
	}
}
