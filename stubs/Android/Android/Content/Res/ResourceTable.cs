// Stand-in for Android's compiled resources (not an Android type): joins the app's Resource constants
// (DordeZo.Resource.Layout, .Id, .String...) to the files under Resources/ by name, and reads values/*.xml.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using Android.App;
using Android.Views;

namespace Android.Content.Res
{
	internal static class ResourceTable
	{
		internal static readonly XNamespace Android = "http://schemas.android.com/apk/res/android";

		static Dictionary<int, KeyValuePair<string, string>> names;
		static Dictionary<string, int> ids;
		static Dictionary<string, XElement> values;

		static void Load()
		{
			if (names != null)
				return;
			names = new Dictionary<int, KeyValuePair<string, string>>();
			ids = new Dictionary<string, int>();
			var types = new List<Type> { typeof(global::Android.Resource) };
			var app = Host.AppAssembly != null ? Host.AppAssembly.GetType("DordeZo.Resource", false) : null;
			if (app != null)
				types.Add(app);
			foreach (var type in types)
			{
				string prefix = type == typeof(global::Android.Resource) ? "android:" : "";
				foreach (var kind in type.GetNestedTypes())
					foreach (var field in kind.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.FieldType == typeof(int)))
					{
						int value = (int)field.GetValue(null);
						var name = new KeyValuePair<string, string>(kind.Name, prefix + field.Name);
						if (!names.ContainsKey(value) || prefix == "")
							names[value] = name;
						ids[kind.Name + "/" + prefix + field.Name] = value;
					}
			}
		}

		// "Layout", "main" → the app's Resource.Layout.main
		internal static int Find(string kind, string name)
		{
			Load();
			int id;
			return ids.TryGetValue(kind + "/" + name, out id) ? id : 0;
		}

		internal static string KindOf(int id)
		{
			Load();
			KeyValuePair<string, string> name;
			return names.TryGetValue(id, out name) ? name.Key : null;
		}

		internal static string NameOf(int id)
		{
			Load();
			KeyValuePair<string, string> name;
			return names.TryGetValue(id, out name) ? name.Value : null;
		}

		// "@+id/name", "@id/name", "@android:id/text1" → the id constant (0 when the app has none)
		internal static int IdOf(string reference)
		{
			if (string.IsNullOrEmpty(reference))
				return View.NoId;
			var name = reference.Substring(reference.IndexOf('/') + 1);
			int id = Find("Id", reference.StartsWith("@android:") ? "android:" + name : name);
			return id != 0 ? id : View.NoId;
		}

		// the file of a layout or menu resource: Resources/layout/NAME.xml (the name as it is, else in any case; .xml or .axml)
		internal static string FilePath(int id)
		{
			var kind = KindOf(id);
			var name = NameOf(id);
			if (kind == null)
				throw new Resources.NotFoundException("Resource ID #0x" + id.ToString("x"));
			var folder = Path.Combine(Host.FindResourcesFolder(), kind.ToLowerInvariant());
			var files = Directory.Exists(folder) ? Directory.GetFiles(folder) : new string[0];
			var file = files.FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == name)
				?? files.FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase));
			if (file == null)
				throw new Resources.NotFoundException("Resource " + kind.ToLowerInvariant() + "/" + name + " not found in " + folder);
			return file;
		}

		// <string name="x">, <color name="x"> and the rest from every values/*.xml
		internal static XElement Value(string kind, string name)
		{
			if (values == null)
			{
				values = new Dictionary<string, XElement>();
				var folder = Path.Combine(Host.FindResourcesFolder(), "values");
				if (Directory.Exists(folder))
					foreach (var file in Directory.GetFiles(folder, "*.xml"))
						foreach (var element in XDocument.Load(file).Root.Elements())
						{
							string type = element.Name.LocalName == "item" ? (string)element.Attribute("type") : element.Name.LocalName;
							values[type + "/" + (string)element.Attribute("name")] = element;
						}
			}
			XElement value;
			return values.TryGetValue(kind + "/" + name, out value) ? value : null;
		}

		internal static string GetString(int id)
		{
			var name = NameOf(id);
			var value = name != null ? Value("string", name) : null;
			if (value == null)
				throw new Resources.NotFoundException("String resource ID #0x" + id.ToString("x"));
			return Unescape(value.Value);
		}

		// a layout's text attribute: "@string/name" or the text itself (a name strings.xml lacks stays as it is)
		internal static string Text(string text)
		{
			if (text == null || !text.StartsWith("@string/"))
				return text;
			var value = Value("string", text.Substring(8));
			return value != null ? Unescape(value.Value) : text;
		}

		// Android's escapes in strings.xml: \n, \t, \', \", \\ and @/? at the start
		static string Unescape(string text)
		{
			var result = new StringBuilder();
			for (int i = 0; i < text.Length; i++)
			{
				if (text[i] == '\\' && i + 1 < text.Length)
				{
					i++;
					result.Append(text[i] == 'n' ? '\n' : text[i] == 't' ? '\t' : text[i]);
				}
				else if (text[i] != '"')
					result.Append(text[i]);
			}
			return result.ToString();
		}
	}
}
