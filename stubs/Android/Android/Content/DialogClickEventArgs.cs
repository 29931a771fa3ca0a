// Stand-in for Android.Content.DialogClickEventArgs (Mono.Android): which button or item of a dialog was pressed.
using System;

namespace Android.Content
{
	public class DialogClickEventArgs : EventArgs
	{
		public DialogClickEventArgs(int which)
		{
			Which = which;
		}

		public int Which { get; private set; }
	}
}
