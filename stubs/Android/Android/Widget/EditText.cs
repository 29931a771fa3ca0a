// Stand-in for Android.Widget.EditText (Mono.Android): a text field the device types into.
using System;
using Android.Content;
using Android.Util;

namespace Android.Widget
{
	public class EditText : TextView
	{
		public EditText(Context context) : base(context)
		{
			Focusable = true;
		}

		public EditText(Context context, IAttributeSet attrs) : this(context)
		{
		}

		public void SelectAll()
		{
		}

		public void SetSelection(int index)
		{
		}
	}
}
