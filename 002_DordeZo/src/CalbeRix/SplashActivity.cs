/*
 * On every resume, it checks the config copy, records the installed VersatileDEX version, and
 * overwrites the datawedge.db copy in storage with the embedded resource. It then routes to the
 * next screen. If the terms are not accepted, it shows the terms screen once per process.
 * Otherwise it chooses between the bottle login, login, login configuration, or main activity from
 * the sign-in and config flags. Every path that reaches the end, or the Butler early return, sets
 * DataAccess.WaitBeforeStart to 1 and saves the app status.
 */
using System;
using Android.App;
using Android.OS;
using Android.Content;
using DrameTia;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Android.Content.PM;

namespace CalbeRix
{
	[Activity (Theme="@style/Theme.Splash", MainLauncher = false, NoHistory = true, LaunchMode = Android.Content.PM.LaunchMode.SingleTop)]
	public class SplashActivity : ElmetroActivity
	{
		protected override void OnCreate (Bundle bundle)
		{
			base.OnCreate (bundle);		
		}

		/// <summary>
		/// Because this flag is static, it outlives this activity instance. The terms screen is
		/// therefore launched at most once per process, even across repeated resumes.
		/// </summary>
		static bool AcceptedTermsAndCondShow = false;

		protected override void OnResume ()
		{
			base.OnResume ();

			Config.CheckIfNeedToCopyConfig (this);

			Config.VersatileDEXVersion = GetVersatileDexVersion ();

			try
			{
				string filename = Path.Combine(DrameTia.Config.ElmetroStorage, "datawedge.db");

				// FileMode.Create replaces any existing file. Exceptions are swallowed so that
				// routing still happens.
				using (var inputStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("USEDDLLs.datawedge.db"))
				using (var outputStream = File.Open(filename, FileMode.Create))
					inputStream.CopyTo(outputStream);
			}
			catch (Exception ex) {
				var str = ex.Message;
			}
			Manager_GotDeepLinkCompleted ();
		}	

		void Manager_GotDeepLinkCompleted ()
		{
			// If the terms are unaccepted but were already shown, neither branch starts an
			// activity, and only the status save below runs.
			if (!Config.AcceptedTermsAndConditions && !AcceptedTermsAndCondShow) {

				AcceptedTermsAndCondShow = true;

				Intent newIntent = new Intent (this, typeof(TermsAndConditionsActivity));
				this.StartActivity (newIntent);

			} else if (Config.AcceptedTermsAndConditions) {				

				if (Config.SignedIn) {

					if (Config.ButlerCustomization) {

						if (!Config.ButlerSignedIn) {

							StartActivity(typeof(BottleLoginActivity));

						} else {

							Intent newIntent = new Intent (this, typeof(MainActivity));
							this.StartActivity (newIntent);

						}

						// The Butler path saves the status here and returns, skipping the checks
						// that follow.
						DataAccess.WaitBeforeStart = 1;
						Config.SaveAppStatus();

						return;
					}

					if (Config.EnableSelfServiceModule) {

						if (Config.EnableLogin) {
							StartActivity (typeof(LoginActivity));
						} else {
							StartActivity (typeof(LoginConfigActivity));
						}
					} else {
						Intent newIntent = new Intent (this, typeof(MainActivity));
						this.StartActivity (newIntent);
					}

				} else {

					if (Config.EnableLogin) {
						StartActivity (typeof(LoginActivity));
					} else {
						StartActivity (typeof(LoginConfigActivity));
					}
				}
			}

			DataAccess.WaitBeforeStart = 1;
			Config.SaveAppStatus();
		}

		string GetVersatileDexVersion()
		{
			PackageManager packManager = this.PackageManager;
			IList<ApplicationInfo> appList = packManager.GetInstalledApplications (PackageInfoFlags.MetaData);
			foreach (ApplicationInfo app in appList) {

				string appName = app.Name;
				string packName = app.PackageName;

				// The first installed package whose name contains "VersatileDEX" supplies the
				// version name. An empty string is returned when none matches.
				if (packName.Contains ("VersatileDEX"))
				{
					return packManager.GetPackageInfo (packName, 0).VersionName;
				}
			}

			return "";
		}
	}

}
