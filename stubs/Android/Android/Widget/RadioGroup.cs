// Stand-in for Android.Widget.RadioGroup (Mono.Android): radio buttons of which one is checked.
using System;
using Android.Content;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
	public class RadioGroup : LinearLayout
	{
		public RadioGroup(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		public int CheckedRadioButtonId { get; private set; } = -1;

		// a radio button added checked (android:checked) becomes the group's checked one
		public override void AddView(View child, int index)
		{
			base.AddView(child, index);
			var button = child as RadioButton;
			if (button != null && button.Checked)
				OnChildChecked(button);
		}

		internal void OnChildChecked(RadioButton button)
		{
			foreach (var child in Children)
				if (child != button && child is RadioButton other)
					other.Checked = false;
			CheckedRadioButtonId = button.Id;
		}
	}
}
