// Stand-in for Android.Locations.Criteria (Mono.Android), written from the app's calls.
using System;

namespace Android.Locations
{
	public class Criteria : Java.Lang.Object
	{
		public Accuracy Accuracy { get; set; }

		public Power PowerRequirement { get; set; }
	}
}
