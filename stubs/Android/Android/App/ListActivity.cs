// Stand-in for Android.App.ListActivity (Mono.Android): an activity that is one ListView; a row click calls OnListItemClick.
using System;
using Android.Views;
using Android.Widget;

namespace Android.App
{
	public class ListActivity : Activity
	{
		ListView list;

		public IListAdapter ListAdapter
		{
			get { return List.Adapter; }
			set { List.Adapter = value; }
		}

		ListView List
		{
			get
			{
				if (list == null)
				{
					list = new ListView(this);
					list.ItemClick += (sender, e) => OnListItemClick(list, e.View, e.Position, e.Id);
					SetContentView(list);
				}
				return list;
			}
		}

		protected virtual void OnListItemClick(ListView l, View v, int position, long id)
		{
		}
	}
}
