// Stand-in for Android.Content.DialogMultiChoiceClickEventArgs (Mono.Android): an item of a multi-choice dialog checked or unchecked.
using System;

namespace Android.Content
{
	public class DialogMultiChoiceClickEventArgs : DialogClickEventArgs
	{
		public DialogMultiChoiceClickEventArgs(int which, bool isChecked) : base(which)
		{
			IsChecked = isChecked;
		}

		public bool IsChecked { get; private set; }
	}
}
