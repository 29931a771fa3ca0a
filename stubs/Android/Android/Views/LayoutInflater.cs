// Stand-in for Android.Views.LayoutInflater (Mono.Android): builds views from Resources/layout/NAME.xml,
// NAME being the name of the app's Resource.Layout constant; ids come from @+id/NAME through Resource.Id.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Util;
using Android.Widget;

namespace Android.Views
{
	public class LayoutInflater : Java.Lang.Object
	{
		static Dictionary<string, Type> viewTypes;
		readonly Context context;

		LayoutInflater(Context context)
		{
			this.context = context;
		}

		public static LayoutInflater From(Context context)
		{
			return new LayoutInflater(context);
		}

		public View Inflate(int resource, ViewGroup root)
		{
			return Inflate(resource, root, root != null);
		}

		public View Inflate(int resource, ViewGroup root, bool attachToRoot)
		{
			// Any framework layout, whatever its name, gives one TextView with id Text1. Android
			// inflates the framework's own layout instead.
			if (ResourceTable.NameOf(resource) != null && ResourceTable.NameOf(resource).StartsWith("android:"))
				return Attach(new TextView(context) { Id = global::Android.Resource.Id.Text1 }, root, attachToRoot);
			var element = XDocument.Load(ResourceTable.FilePath(resource)).Root;
			if (element.Name.LocalName == "merge")
			{
				AddChildren(element, root);
				return root;
			}
			return Attach(Create(element), root, attachToRoot);
		}

		static View Attach(View view, ViewGroup root, bool attachToRoot)
		{
			if (root == null || !attachToRoot)
				return view;
			root.AddView(view);
			return root;
		}

		void AddChildren(XElement element, ViewGroup parent)
		{
			foreach (var child in element.Elements())
			{
				var name = child.Name.LocalName;
				if (name == "requestFocus")
					continue;
				View view;
				if (name == "include")
				{
					var layout = (string)child.Attribute("layout");
					view = Inflate(ResourceTable.Find("Layout", layout.Substring(layout.IndexOf('/') + 1)), parent, false);
					// Every attribute on the include tag is applied to the included view, and
					// missing layout sizes become wrap_content. Android applies only id,
					// visibility and layout sizes, and keeps the view's own sizes when the include
					// gives none.
					Apply(view, child);
				}
				else
					view = Create(child);
				if (parent != null)
					parent.AddView(view);
			}
		}

		View Create(XElement element)
		{
			var type = TypeOf(element);
			var view = New(type);
			Apply(view, element);
			var group = view as ViewGroup;
			if (group != null)
				AddChildren(element, group);
			return view;
		}

		View New(Type type)
		{
			var withAttributes = type.GetConstructor(new[] { typeof(Context), typeof(IAttributeSet) });
			if (withAttributes != null)
				return (View)withAttributes.Invoke(new object[] { context, null });
			return (View)Activator.CreateInstance(type, context);
		}

		// the attributes the device shows or the app reads back: id, text, hint, visibility, enabled, checked, tag, size
		void Apply(View view, XElement element)
		{
			var id = (string)element.Attribute(ResourceTable.Android + "id");
			if (id != null)
				view.Id = ResourceTable.IdOf(id);
			view.LayoutParameters = new ViewGroup.MarginLayoutParams(Size((string)element.Attribute(ResourceTable.Android + "layout_width")), Size((string)element.Attribute(ResourceTable.Android + "layout_height")));
			var text = view as TextView;
			if (text != null)
			{
				var value = (string)element.Attribute(ResourceTable.Android + "text");
				if (value != null)
					text.Text = ResourceTable.Text(value);
				var hint = (string)element.Attribute(ResourceTable.Android + "hint");
				if (hint != null)
					text.Hint = ResourceTable.Text(hint);
			}
			var visibility = (string)element.Attribute(ResourceTable.Android + "visibility");
			if (visibility == "gone")
				view.Visibility = ViewStates.Gone;
			else if (visibility == "invisible")
				view.Visibility = ViewStates.Invisible;
			if ((string)element.Attribute(ResourceTable.Android + "enabled") == "false")
				view.Enabled = false;
			var compound = view as CompoundButton;
			if (compound != null && (string)element.Attribute(ResourceTable.Android + "checked") == "true")
				compound.Checked = true;
			var tag = (string)element.Attribute(ResourceTable.Android + "tag");
			if (tag != null)
				view.Tag = ResourceTable.Text(tag);
		}

		// match_parent, wrap_content, 48dp, 10px (dp are 2 pixels on the device)
		static int Size(string size)
		{
			if (size == null || size == "wrap_content")
				return ViewGroup.LayoutParams.WrapContent;
			if (size == "match_parent" || size == "fill_parent")
				return ViewGroup.LayoutParams.MatchParent;
			double value;
			var number = new string(size.TakeWhile(c => char.IsDigit(c) || c == '.').ToArray());
			if (!double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
				return ViewGroup.LayoutParams.WrapContent;
			// Every unit other than px, including sp and dip, is doubled. A size that is not a
			// number, such as a dimension reference, gives wrap_content, where Android resolves
			// it.
			return (int)(size.EndsWith("px") ? value : value * 2);
		}

		// "TextView" → Android.Widget.TextView; "CalbeRix.NonScrollListView" or "calberix.NonScrollListView" → the app's class;
		// a library view no assembly has becomes a plain view or layout
		static Type TypeOf(XElement element)
		{
			var name = element.Name.LocalName;
			if (name == "view")
				name = (string)element.Attribute("class");
			if (viewTypes == null)
			{
				viewTypes = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
				if (Android.App.Host.AppAssembly != null)
					foreach (var reference in Android.App.Host.AppAssembly.GetReferencedAssemblies())
						Assembly.Load(reference);
				foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
				{
					Type[] types;
					try
					{
						types = asm.GetTypes();
					}
					catch (ReflectionTypeLoadException e)
					{
						types = e.Types.Where(t => t != null).ToArray();
					}
					foreach (var t in types.Where(t => typeof(View).IsAssignableFrom(t) && !t.IsAbstract && t.FullName != null))
					{
						viewTypes[t.FullName] = t;
						if (t.Assembly == typeof(View).Assembly && !viewTypes.ContainsKey(t.Name))
							viewTypes[t.Name] = t;
					}
				}
			}
			Type type;
			if (viewTypes.TryGetValue(name, out type))
				return type;
			var simple = name.Substring(name.LastIndexOf('.') + 1);
			if (viewTypes.TryGetValue(simple, out type))
				return type;
			type = viewTypes.Values.FirstOrDefault(t => string.Equals(t.Name, simple, StringComparison.OrdinalIgnoreCase));
			if (type != null)
				return type;
			// Android throws InflateException for a class it cannot find.
			return element.HasElements ? typeof(LinearLayout) : typeof(View);
		}
	}
}
