// Stand-in for Android.Views.Menu (Mono.Android): the options menu the host keeps for an activity (not an Android type): its items from the menu XML.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Android.Views
{
	internal class Menu : Java.Lang.Object, IMenu
	{
		internal readonly List<Item> Items = new List<Item>();

		public IMenuItem FindItem(int id)
		{
			return Items.FirstOrDefault(i => i.ItemId == id);
		}

		internal class Item : Java.Lang.Object, IMenuItem
		{
			internal Item(int id, string title)
			{
				ItemId = id;
				Title = title;
				IsVisible = true;
				IsEnabled = true;
			}

			public int ItemId { get; private set; }

			internal string Title;

			internal bool IsEnabled;

			public bool IsVisible { get; private set; }

			public IMenuItem SetVisible(bool visible)
			{
				IsVisible = visible;
				return this;
			}

			public IMenuItem SetEnabled(bool enabled)
			{
				IsEnabled = enabled;
				return this;
			}

			public IMenuItem SetTitle(string title)
			{
				Title = title;
				return this;
			}
		}
	}
}
