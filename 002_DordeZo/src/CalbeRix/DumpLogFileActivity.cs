using System.IO;
using Android.App;
using Android.OS;
using Android.Widget;
using DrameTia;

namespace CalbeRix
{
	/// <summary>
	/// Shows the app's log file (Config.LogFile), opened from the configuration screens.
	/// </summary>
	[Activity(Label = "@string/dumpLogFile", MainLauncher = false, LaunchMode = Android.Content.PM.LaunchMode.SingleTop)]
	public class DumpLogFileActivity : ElmetroActivity
	{
		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			SetContentView(Resource.Layout.dumplogfilelayout);

			if (File.Exists(Config.LogFile))
				FindViewById<TextView>(Resource.Id.dumplogfileTextview).Text = File.ReadAllText(Config.LogFile);
		}
	}
}
