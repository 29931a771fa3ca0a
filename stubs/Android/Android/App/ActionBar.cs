// Stand-in for Android.App.ActionBar (Mono.Android): the bar over an activity; with tabs (MainActivity) the device taps a tab by its text.
using System;
using System.Collections.Generic;
using Android.Views;

namespace Android.App
{
	public class ActionBar : Java.Lang.Object
	{
		readonly Activity activity;
		readonly List<Tab> tabs = new List<Tab>();
		Tab selected;

		internal ActionBar(Activity activity)
		{
			this.activity = activity;
		}

		internal IList<Tab> Tabs
		{
			get { return tabs; }
		}


		public ActionBarNavigationMode NavigationMode { get; set; }

		public int TabCount
		{
			get { return tabs.Count; }
		}

		public int SelectedNavigationIndex
		{
			get { return tabs.IndexOf(selected); }
		}

		public Tab NewTab()
		{
			return new Tab(activity);
		}

		// the first tab added is selected, as on Android
		public void AddTab(Tab tab)
		{
			tabs.Add(tab);
			if (selected == null)
				SelectTab(tab);
		}

		public Tab GetTabAt(int index)
		{
			return index >= 0 && index < tabs.Count ? tabs[index] : null;
		}

		// a removed selected tab is unselected and the one before it selected, as on Android
		public void RemoveTabAt(int position)
		{
			var tab = tabs[position];
			tabs.RemoveAt(position);
			if (tab == selected)
				SelectTab(tabs.Count > 0 ? tabs[Math.Max(0, position - 1)] : null);
		}

		public void SetSelectedNavigationItem(int position)
		{
			SelectTab(tabs[position]);
		}

		public void SelectTab(Tab tab)
		{
			// Selecting the already selected tab again does nothing here, while Android passes it
			// to the tab's reselected listener.
			if (tab == selected)
				return;
			var transaction = activity.FragmentManager.BeginTransaction();
			var old = selected;
			selected = tab;
			if (old != null)
				old.Raise(old.TabUnselectedHandler, transaction);
			if (tab != null)
				tab.Raise(tab.TabSelectedHandler, transaction);
			transaction.Commit();
		}

		/// <summary>
		/// This and SetIcon do nothing here, while Android shows the up arrow and sets the bar's
		/// icon.
		/// </summary>
		public void SetDisplayHomeAsUpEnabled(bool showHomeAsUp)
		{
		}

		public void SetIcon(int resId)
		{
		}

		public class Tab : Java.Lang.Object
		{
			readonly Activity activity;

			internal Tab(Activity activity)
			{
				this.activity = activity;
			}

			internal EventHandler<TabEventArgs> TabSelectedHandler;

			internal EventHandler<TabEventArgs> TabUnselectedHandler;

			public View CustomView { get; private set; }

			public Tab SetCustomView(int layoutResId)
			{
				CustomView = LayoutInflater.From(activity).Inflate(layoutResId, null);
				return this;
			}

			public event EventHandler<TabEventArgs> TabSelected
			{
				add { TabSelectedHandler += value; }
				remove { TabSelectedHandler -= value; }
			}

			public event EventHandler<TabEventArgs> TabUnselected
			{
				add { TabUnselectedHandler += value; }
				remove { TabUnselectedHandler -= value; }
			}

			internal void Raise(EventHandler<TabEventArgs> handler, FragmentTransaction transaction)
			{
				if (handler != null)
					handler(this, new TabEventArgs(transaction));
			}
		}

		public class TabEventArgs : EventArgs
		{
			public TabEventArgs(FragmentTransaction fragmentTransaction)
			{
				FragmentTransaction = fragmentTransaction;
			}

			public FragmentTransaction FragmentTransaction { get; private set; }
		}
	}
}
