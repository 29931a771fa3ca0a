// Stand-in for Android.Widget.IListAdapter (Mono.Android): an adapter for a ListView.
using System;

namespace Android.Widget
{
	public interface IListAdapter : IAdapter
	{
	}
}
