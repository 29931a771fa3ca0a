// Stand-in for Android.Widget.Switch (Mono.Android): an on/off switch.
using System;
using Android.Content;
using Android.Util;

namespace Android.Widget
{
	public class Switch : CompoundButton
	{
		public Switch(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}
	}
}
