// Stand-in for Android.Widget.ArrayAdapter<T> (Mono.Android): rows from a typed list of values.
using System;
using System.Collections.Generic;
using Android.Content;

namespace Android.Widget
{
	public class ArrayAdapter<T> : ArrayAdapter
	{
		public ArrayAdapter(Context context, int textViewResourceId, IList<T> objects) : base(context, textViewResourceId, (System.Collections.IList)objects)
		{
		}

		public ArrayAdapter(Context context, int textViewResourceId, T[] objects) : base(context, textViewResourceId, objects)
		{
		}
	}
}
