// Stand-in for Android.Views.MenuInflater (Mono.Android): fills a menu from Resources/menu/NAME.xml.
using System;
using System.Xml.Linq;
using Android.Content.Res;

namespace Android.Views
{
	public class MenuInflater : Java.Lang.Object
	{
		public void Inflate(int menuRes, IMenu menu)
		{
			var items = ((Menu)menu).Items;
			// Items of submenus are added flat to the top menu, whereas Android nests them in
			// submenus.
			foreach (var item in XDocument.Load(ResourceTable.FilePath(menuRes)).Root.Descendants("item"))
			{
				var title = ResourceTable.Text((string)item.Attribute(ResourceTable.Android + "title"));
				var menuItem = new Menu.Item(ResourceTable.IdOf((string)item.Attribute(ResourceTable.Android + "id")), title);
				if ((string)item.Attribute(ResourceTable.Android + "visible") == "false")
					menuItem.SetVisible(false);
				if ((string)item.Attribute(ResourceTable.Android + "enabled") == "false")
					menuItem.SetEnabled(false);
				items.Add(menuItem);
			}
		}
	}
}
