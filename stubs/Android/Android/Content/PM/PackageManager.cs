// Stand-in for Android.Content.PM.PackageManager (Mono.Android): the installed packages: the app itself (version from its manifest) and the other apps the device installed (Host.Packages).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Android.App;

namespace Android.Content.PM
{
	public class PackageManager : Java.Lang.Object
	{
		internal static readonly PackageManager Instance = new PackageManager();
		readonly Dictionary<string, ComponentEnabledState> components = new Dictionary<string, ComponentEnabledState>();

		PackageManager()
		{
		}

		public IList<ApplicationInfo> GetInstalledApplications(PackageInfoFlags flags)
		{
			var list = new List<ApplicationInfo> { new ApplicationInfo { Name = Host.Application != null ? Host.Application.GetType().FullName : null, PackageName = Host.PackageName } };
			list.AddRange(Host.Packages.Keys.Select(x => new ApplicationInfo { PackageName = x }));
			return list;
		}

		public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
		{
			string version = Host.VersionName;
			if (packageName != Host.PackageName && !Host.Packages.TryGetValue(packageName, out version))
				throw new NameNotFoundException(packageName);
			// Only VersionName is filled and flags are ignored, while Android's PackageInfo also
			// carries the package name and version code.
			return new PackageInfo { VersionName = version };
		}

		// the app's activities that answer the Intent's action; nothing outside the app is installed
		public IList<ResolveInfo> QueryIntentActivities(Android.Content.Intent intent, PackageInfoFlags flags)
		{
			var list = new List<ResolveInfo>();
			if (ActivityStack.Resolve(intent) != null)
				list.Add(new ResolveInfo());
			return list;
		}

		public ComponentEnabledState GetComponentEnabledSetting(Android.Content.ComponentName componentName)
		{
			ComponentEnabledState state;
			return components.TryGetValue(componentName.ClassName, out state) ? state : ComponentEnabledState.Default;
		}

		public void SetComponentEnabledSetting(Android.Content.ComponentName componentName, ComponentEnabledState newState, ComponentEnableOption flags)
		{
			components[componentName.ClassName] = newState;
		}

		public class NameNotFoundException : Exception
		{
			public NameNotFoundException(string name) : base(name)
			{
			}
		}
	}
}
