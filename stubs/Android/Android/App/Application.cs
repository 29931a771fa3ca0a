// Stand-in for Android.App.Application (Mono.Android): the app's process-wide context, made by the host at start.
using System;
using Android.Content;

namespace Android.App
{
	public class Application : ContextWrapper
	{
		public static Context Context
		{
			get { return Host.Application; }
		}
	}
}
