// Stand-in for VersatileDEX (package com.vms.android.VersatileDEX), the handheld DEX software installed on the phone beside the app.
// The app starts it with its route data (SEND, type text/dex_route_data, the DEX/UCS 894 text in EXTRA_TEXT);
// it hands each invoice of the data (a G82 segment) to the store's receiver, then broadcasts ACTION_DEX_FINISHED
// with the invoice numbers it delivered ("results", one a line) and what was wrong ("errors").
// A licence refresh (ACTION_REFRESH_LICENSE) is refused: no licence is ever renewed here.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;

namespace Dex
{
	public static class VersatileDex
	{
		public const string Package = "com.vms.android.VersatileDEX";
		public const string Version = "1.0";
		public const string RouteDataType = "text/dex_route_data";
		public const string DexFinishedAction = Package + ".ACTION_DEX_FINISHED";
		public const string RefreshLicenseAction = Package + ".ACTION_REFRESH_LICENSE";

		// the licence refreshes asked for, each refused
		public static int RefusedLicenseRefreshes;

		// Puts the DEX software on the device: listed as installed, it takes the Intents the app sends to its package.
		public static void Install()
		{
			Host.Packages[Package] = Version;
			Host.Apps[Package] = Take;
		}

		static void Take(Intent intent)
		{
			if (intent.Action == RefreshLicenseAction)
				RefusedLicenseRefreshes++;
			else if (intent.Type == RouteDataType)
				Start(intent);
		}

		static void Start(Intent intent)
		{
			var data = intent.GetStringExtra(Intent.ExtraText) ?? string.Empty;

			var delivered = new List<string>();
			var errors = new List<string>();
			Deliver(data, delivered, errors);

			var finished = new Intent(DexFinishedAction);
			finished.PutExtra("results", string.Join("\n", delivered));
			finished.PutExtra("errors", string.Join("\n", errors));
			Host.Application.SendBroadcast(finished);
		}

		// Reads the transmission: DXS header, one ST..SE set per invoice (G82 names it, SE counts its segments), DXE trailer.
		static void Deliver(string data, List<string> delivered, List<string> errors)
		{
			var segments = data.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Split('*')).ToList();
			if (segments.Count == 0 || segments[0][0] != "DXS")
			{
				errors.Add("No DXS header");
				return;
			}
			if (segments[segments.Count - 1][0] != "DXE")
				errors.Add("No DXE trailer");

			int start = -1;
			string invoice = null;
			for (int i = 1; i < segments.Count; i++)
			{
				var segment = segments[i];
				if (segment[0] == "ST")
				{
					start = i;
					invoice = null;
				}
				else if (segment[0] == "G82" && segment.Length > 2)
					invoice = segment[2];
				else if (segment[0] == "SE" && start >= 0)
				{
					int count;
					if (string.IsNullOrEmpty(invoice))
						errors.Add("Set " + (segment.Length > 2 ? segment[2] : "?") + ": no invoice number");
					else if (segment.Length < 2 || !int.TryParse(segment[1], out count) || count != i - start + 1)
						errors.Add("Invoice " + invoice + ": wrong segment count");
					else
						delivered.Add(invoice);
					start = -1;
				}
			}
		}
	}
}
