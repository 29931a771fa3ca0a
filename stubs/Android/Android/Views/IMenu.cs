// Stand-in for Android.Views.IMenu (Mono.Android): an activity's options menu.
using System;

namespace Android.Views
{
	public interface IMenu
	{
		IMenuItem FindItem(int id);
	}
}
