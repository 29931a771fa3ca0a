// Stand-in for Android.App.DialogFragment (Mono.Android): a fragment that shows the dialog OnCreateDialog makes.
using System;
using Android.Content;
using Android.OS;

namespace Android.App
{
	public class DialogFragment : Fragment
	{
		public Dialog Dialog { get; private set; }

		public virtual Dialog OnCreateDialog(Bundle savedInstanceState)
		{
			return new Dialog(Activity);
		}

		/// <summary>
		/// The tag is ignored and the fragment is never added to the manager, while Android's Show
		/// adds it under that tag.
		/// </summary>
		public void Show(FragmentManager manager, string tag)
		{
			Activity = manager.Activity;
			OnCreate(null);
			Dialog = OnCreateDialog(null);
			Dialog.DismissEvent += (sender, e) => OnDismiss(Dialog);
			Dialog.Show();
		}

		public virtual void OnDismiss(IDialogInterface dialog)
		{
		}
	}
}
