// Stand-in for Android.Views.IMenuItem (Mono.Android): one item of the options menu.
using System;

namespace Android.Views
{
	public interface IMenuItem
	{
		int ItemId { get; }

		IMenuItem SetVisible(bool visible);

		IMenuItem SetEnabled(bool enabled);

		IMenuItem SetTitle(string title);
	}
}
