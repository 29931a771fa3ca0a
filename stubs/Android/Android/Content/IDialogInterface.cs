// Stand-in for Android.Content.IDialogInterface (Mono.Android): a dialog as its button handlers see it.
using System;

namespace Android.Content
{
	public interface IDialogInterface
	{
	}
}
