// Stand-in for Android.App.IntentFilterAttribute (Mono.Android): the Intent actions an activity answers (the scanner's DataWedge action among them).
using System;

namespace Android.App
{
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
	public sealed class IntentFilterAttribute : Attribute
	{
		public IntentFilterAttribute(string[] actions)
		{
			Actions = actions;
		}

		public string[] Actions { get; private set; }

		public string[] Categories { get; set; }
	}
}
