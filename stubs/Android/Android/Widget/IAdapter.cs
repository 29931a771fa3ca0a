// Stand-in for Android.Widget.IAdapter (Mono.Android): what a list, spinner or grid asks its rows from.
using System;
using Android.Views;

namespace Android.Widget
{
	public interface IAdapter : IDisposable
	{
		int Count { get; }

		Java.Lang.Object GetItem(int position);

		long GetItemId(int position);

		View GetView(int position, View convertView, ViewGroup parent);

		int GetItemViewType(int position);
	}
}
