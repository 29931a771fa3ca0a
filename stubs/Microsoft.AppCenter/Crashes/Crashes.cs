// Stand-in for Microsoft.AppCenter.Crashes.Crashes (App Center): reports handled errors to App Center. Here no
// service is reached: every error the app reports is kept in Errors, in order.
using System;
using System.Collections.Generic;

namespace Microsoft.AppCenter.Crashes
{
	public static class Crashes
	{
		// the errors the app reported
		public static readonly List<Exception> Errors = new List<Exception>();

		/// <summary>
		/// Only the exception is taken; App Center's TrackError also takes properties and
		/// attachments.
		/// </summary>
		public static void TrackError(Exception exception)
		{
			lock (Errors)
				Errors.Add(exception);
		}
	}
}
