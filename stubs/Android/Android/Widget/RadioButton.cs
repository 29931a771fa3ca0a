// Stand-in for Android.Widget.RadioButton (Mono.Android): a radio button; checking it unchecks the others of its RadioGroup.
using System;
using Android.Content;
using Android.Util;

namespace Android.Widget
{
	public class RadioButton : CompoundButton
	{
		public RadioButton(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		// a radio button is checked, not toggled, by a click
		public override void Toggle()
		{
			if (Checked)
				return;
			Checked = true;
			var group = Parent as RadioGroup;
			if (group != null)
				group.OnChildChecked(this);
		}
	}
}
