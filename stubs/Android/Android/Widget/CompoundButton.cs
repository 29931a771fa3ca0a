// Stand-in for Android.Widget.CompoundButton (Mono.Android): a button with a checked state; a click toggles it and raises CheckedChange.
using System;
using Android.Content;
using Android.Util;

namespace Android.Widget
{
	public abstract class CompoundButton : Button
	{
		bool isChecked;

		protected CompoundButton(Context context) : base(context)
		{
			DefaultClick = Toggle;
		}

		protected CompoundButton(Context context, IAttributeSet attrs) : this(context)
		{
		}

		public virtual bool Checked
		{
			get { return isChecked; }
			set
			{
				if (isChecked == value)
					return;
				isChecked = value;
				var handler = CheckedChange;
				if (handler != null)
					handler(this, new CheckedChangeEventArgs(value));
			}
		}

		public event EventHandler<CheckedChangeEventArgs> CheckedChange;

		public virtual void Toggle()
		{
			Checked = !Checked;
		}

		public override bool PerformClick()
		{
			// Once enabled this always returns true. Android returns whether a click listener ran,
			// and it toggles a disabled button too.
			if (!Enabled)
				return false;
			var defaultClick = DefaultClick;
			DefaultClick = null;
			Toggle();
			base.PerformClick();
			DefaultClick = defaultClick;
			return true;
		}

		public class CheckedChangeEventArgs : EventArgs
		{
			public CheckedChangeEventArgs(bool isChecked)
			{
				IsChecked = isChecked;
			}

			public bool IsChecked { get; private set; }
		}
	}
}
