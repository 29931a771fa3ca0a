// Stand-in for Android.App.ActivityAttribute (Mono.Android): declares an activity as the manifest would; the host reads Label, LaunchMode and NoHistory.
using System;
using Android.Content.PM;
using Android.Views;

namespace Android.App
{
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
	public sealed class ActivityAttribute : Attribute
	{
		public string Label { get; set; }

		public bool MainLauncher { get; set; }

		public LaunchMode LaunchMode { get; set; }

		public bool NoHistory { get; set; }

		public string Theme { get; set; }

		public ConfigChanges ConfigurationChanges { get; set; }

		public SoftInput WindowSoftInputMode { get; set; }
	}
}
