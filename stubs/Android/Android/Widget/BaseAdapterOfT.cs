// Stand-in for Android.Widget.BaseAdapter<T> (Mono.Android): an adapter with typed items.
using System;

namespace Android.Widget
{
	public abstract class BaseAdapter<T> : BaseAdapter
	{
		public abstract T this[int position] { get; }
	}
}
