// The device's display: writes the current screen as text (title, tabs, views with their id names,
// texts and states, list rows, the open dialog, the menu, toasts and errors).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Android.App;
using Android.Content.Res;
using Android.Views;
using Android.Widget;

namespace Device
{
	/// <summary>
	/// Renders the phone's current state as plain text for the console and the tests, with no real
	/// drawing. Write prints the front activity's title, its tabs with the selected one marked by
	/// an asterisk, its views, the visible menu items and every open dialog, then the toasts,
	/// outside launches and errors, and clears those three lists so each appears in only one
	/// snapshot. Shown walks only visible views, depth first, and first lays out each list except
	/// spinners to at most MaxRows rows, so the rows become children that Phone's Find and Row can
	/// reach. Exceptions from the app's adapters are added to Host.Errors instead of being thrown.
	/// </summary>
	public static class Screen
	{
		// rows of a list the device lays out and shows
		public const int MaxRows = 50;

		public static string IdName(View view)
		{
			if (view.Id == View.NoId || ResourceTable.KindOf(view.Id) != "Id")
				return null;
			return ResourceTable.NameOf(view.Id);
		}

		// what the user sees of one view: its type, id, text and state
		public static string Describe(View view)
		{
			var text = new StringBuilder();
			var id = IdName(view);
			text.Append(id != null ? id + " " : "").Append("[").Append(view.GetType().Name).Append("]");
			var compound = view as CompoundButton;
			if (compound != null)
				text.Append(compound.Checked ? " (x)" : " ( )");
			var search = view as SearchView;
			if (search != null)
				text.Append(" \"").Append(search.Query).Append("\"").Append(string.IsNullOrEmpty(search.QueryHint) ? "" : " hint \"" + search.QueryHint + "\"");
			var textView = view as TextView;
			if (textView != null)
			{
				text.Append(" \"").Append(textView.Text).Append("\"");
				if (string.IsNullOrEmpty(textView.Text) && !string.IsNullOrEmpty(textView.Hint))
					text.Append(" hint \"").Append(textView.Hint).Append("\"");
			}
			var spinner = view as Spinner;
			if (spinner != null)
				text.Append(" = \"").Append(SpinnerText(spinner)).Append("\" of ").Append(spinner.Count);
			var image = view as ImageView;
			if (image != null && image.ImageUri != null)
				text.Append(" picture ").Append(System.IO.Path.GetFileName(image.ImageUri.Path ?? image.ImageUri.ToString()));
			if (!view.Enabled)
				text.Append(" (disabled)");
			return text.ToString();
		}

		static string SpinnerText(Spinner spinner)
		{
			int position = spinner.SelectedItemPosition;
			if (position < 0 || position >= spinner.Count)
				return "";
			try
			{
				return RowText(spinner.Adapter.GetView(position, null, spinner));
			}
			catch (Exception e)
			{
				Host.Errors.Add(e);
				return "";
			}
		}

		// a list row on one line: the texts and states of its shown views
		public static string RowText(View row)
		{
			return string.Join(" | ", Leaves(row).Select(v =>
			{
				var compound = v as CompoundButton;
				var text = v as TextView;
				if (compound != null)
					return (compound.Checked ? "(x) " : "( ) ") + compound.Text;
				return text != null ? text.Text : null;
			}).Where(t => !string.IsNullOrEmpty(t)));
		}

		// the shown views of a tree, lists laid out (rows become the list's children)
		public static IEnumerable<View> Shown(View view)
		{
			if (view == null || view.Visibility != ViewStates.Visible)
				yield break;
			var list = view as AdapterView;
			if (list != null && !(list is Spinner))
				LayOut(list);
			yield return view;
			if (list is Spinner)
				yield break;
			var group = view as ViewGroup;
			if (group != null)
				foreach (var child in group.Children.ToList())
					foreach (var shown in Shown(child))
						yield return shown;
		}

		// the app's adapters run here (GetView); what they throw is shown as an error
		static void LayOut(AdapterView list)
		{
			try
			{
				list.Rows(MaxRows);
			}
			catch (Exception e)
			{
				Host.Errors.Add(e);
			}
		}

		static IEnumerable<View> Leaves(View view)
		{
			return Shown(view).Where(v => !(v is ViewGroup) || v is AdapterView || v is SearchView);
		}

		public static string Write()
		{
			var text = new StringBuilder();
			var activity = Host.Current;
			if (activity == null)
				text.AppendLine("(the app is closed)");
			else
			{
				text.Append("== ").Append(activity.GetType().Name);
				if (!string.IsNullOrEmpty(activity.Title))
					text.Append(" \"").Append(activity.Title).Append("\"");
				text.AppendLine();
				var tabs = activity.ActionBar.Tabs;
				if (tabs.Count > 0)
					text.AppendLine("tabs: " + string.Join(" | ", tabs.Select(t => (t == tabs[activity.ActionBar.SelectedNavigationIndex] ? "*" : "") + TabText(t))));
				WriteViews(text, activity.Content, "  ");
				var menu = activity.OptionsMenu != null ? activity.OptionsMenu.Items.Where(i => i.IsVisible).ToList() : new List<Android.Views.Menu.Item>();
				if (menu.Count > 0)
					text.AppendLine("menu: " + string.Join(" | ", menu.Select(i => i.Title + (i.IsEnabled ? "" : " (disabled)"))));
				foreach (var dialog in activity.Dialogs)
					WriteDialog(text, dialog);
			}
			foreach (var toast in Host.Toasts)
				text.AppendLine("toast: " + toast);
			foreach (var outside in Host.Outside)
				text.AppendLine("opened outside the app: " + outside);
			foreach (var error in Host.Errors)
				text.AppendLine("error: " + error.GetType().Name + ": " + error.Message + " " + FirstFrame(error));
			Host.Toasts.Clear();
			Host.Outside.Clear();
			Host.Errors.Clear();
			return text.ToString();
		}

		static string FirstFrame(Exception error)
		{
			var trace = error.StackTrace;
			if (trace == null)
				return "";
			var line = trace.Split('\n').FirstOrDefault();
			return line != null ? "(" + line.Trim() + ")" : "";
		}

		public static string TabText(ActionBar.Tab tab)
		{
			return tab.CustomView != null ? RowText(tab.CustomView) : "";
		}

		static void WriteViews(StringBuilder text, View root, string indent)
		{
			foreach (var view in Shown(root))
			{
				var list = view as AdapterView;
				if (list != null && !(list is Spinner))
				{
					text.Append(indent).Append(Describe(view)).Append(" ").Append(list.Count).AppendLine(" rows");
					var rows = list.Children;
					for (int i = 0; i < rows.Count; i++)
						text.Append(indent).Append("  #").Append(i).Append(" ").AppendLine(RowText(rows[i]));
					if (list.Count > rows.Count)
						text.Append(indent).Append("  ... ").Append(list.Count - rows.Count).AppendLine(" more");
					continue;
				}
				if (InList(view))
					continue;
				if (view is ViewGroup && !(view is SearchView) && !(view is Spinner))
					continue;
				if (IdName(view) == null && !(view is EditText) && !(view is TextView && !string.IsNullOrEmpty(((TextView)view).Text)))
					continue;
				text.Append(indent).AppendLine(Describe(view));
			}
		}

		static bool InList(View view)
		{
			for (var parent = view.Parent; parent != null; parent = parent.Parent)
				if (parent is AdapterView || parent is SearchView)
					return true;
			return false;
		}

		static void WriteDialog(StringBuilder text, Dialog dialog)
		{
			text.Append("dialog");
			if (!string.IsNullOrEmpty(dialog.TitleText))
				text.Append(" \"").Append(dialog.TitleText).Append("\"");
			text.AppendLine(":");
			var alert = dialog as AlertDialog;
			if (alert != null)
			{
				if (alert.CustomTitle != null)
					text.Append("  title: ").AppendLine(RowText(alert.CustomTitle));
				if (!string.IsNullOrEmpty(alert.Message))
					text.Append("  ").AppendLine(alert.Message.Replace("\n", "\n  "));
				if (alert.Items != null)
					for (int i = 0; i < alert.Items.Length; i++)
					{
						string mark = alert.CheckedItems != null ? (alert.CheckedItems[i] ? "(x) " : "( ) ") : alert.SingleChoice ? (alert.CheckedItem == i ? "(o) " : "( ) ") : "";
						text.Append("  ").Append(i).Append(": ").Append(mark).AppendLine(alert.Items[i]);
					}
				var picker = alert.ContentView as DatePicker;
				if (picker != null)
					text.Append("  date: ").AppendLine(picker.DateTime.ToString("yyyy-MM-dd"));
				else
					WriteViews(text, alert.ContentView, "  ");
				if (alert.Buttons.Count > 0)
					text.AppendLine("  buttons: " + string.Join(" ", alert.Buttons.Values.Where(b => b.Visibility == ViewStates.Visible).Select(b => "[" + b.Text + "]" + (b.Enabled ? "" : "(disabled)"))));
			}
			else
				WriteViews(text, dialog.ContentView, "  ");
		}
	}
}
