// Stand-in for Android.Widget.ArrayAdapter (Mono.Android): rows from a list of values, each shown as its text in the given layout's TextView.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Views;

namespace Android.Widget
{
	public class ArrayAdapter : BaseAdapter
	{
		readonly Context context;
		readonly int resource;
		internal readonly List<object> Items;

		public ArrayAdapter(Context context, int textViewResourceId, IList objects)
		{
			this.context = context;
			resource = textViewResourceId;
			Items = objects.Cast<object>().ToList();
		}

		public override int Count
		{
			get { return Items.Count; }
		}

		public override Java.Lang.Object GetItem(int position)
		{
			return Java.Lang.Object.Box(Items[position]);
		}

		public override long GetItemId(int position)
		{
			return position;
		}

		public override View GetView(int position, View convertView, ViewGroup parent)
		{
			var view = convertView ?? LayoutInflater.From(context).Inflate(resource, parent, false);
			// A row that is not a TextView falls back to its child with id Text1. Android throws
			// IllegalStateException when the layout itself is not a TextView.
			var text = view as TextView ?? view.FindViewById<TextView>(global::Android.Resource.Id.Text1);
			text.Text = Convert.ToString(Items[position]);
			return view;
		}

		public void Clear()
		{
			Items.Clear();
			NotifyDataSetChanged();
		}

		public void AddAll(ICollection collection)
		{
			Items.AddRange(collection.Cast<object>());
			NotifyDataSetChanged();
		}

		public void SetDropDownViewResource(int resource)
		{
		}
	}
}
