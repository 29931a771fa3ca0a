// Stand-in for Android.Content.Intent (Mono.Android): names the activity to start (or an action) and carries extras.
using System;
using System.Linq;
using System.Collections.Generic;
using Android.OS;

namespace Android.Content
{
	public class Intent : Java.Lang.Object
	{
			public const string ActionView = "android.intent.action.VIEW";
		public const string ActionSend = "android.intent.action.SEND";
		public const string ActionDial = "android.intent.action.DIAL";
		public const string ActionGetContent = "android.intent.action.GET_CONTENT";
		public const string CategoryDefault = "android.intent.category.DEFAULT";
			public const string CategoryOpenable = "android.intent.category.OPENABLE";
		public const string ExtraText = "android.intent.extra.TEXT";
		public const string ExtraSubject = "android.intent.extra.SUBJECT";
		public const string ExtraEmail = "android.intent.extra.EMAIL";
		public const string ExtraStream = "android.intent.extra.STREAM";

		Bundle extras;
		internal readonly List<string> Categories = new List<string>();

		// the class a host-side Intent(Context, Type) names
		internal Type ActivityType;

		public Intent()
		{
		}

		public Intent(string action)
		{
			Action = action;
		}

		public Intent(string action, Android.Net.Uri uri)
		{
			Action = action;
			Data = uri;
		}

		public Intent(Context packageContext, Type type)
		{
			ActivityType = type;
			// packageContext is ignored and the package comes from Host.PackageName, while Android
			// takes it from the context.
			Component = new ComponentName(Android.App.Host.PackageName, type.FullName);
		}

		public string Action { get; set; }

		public string Type { get; private set; }

		public string Package { get; private set; }

		public Android.Net.Uri Data { get; private set; }

		public ComponentName Component { get; private set; }

		public ActivityFlags Flags { get; private set; }

		public Bundle Extras
		{
			get { return extras; }
		}

		public Intent SetAction(string action)
		{
			Action = action;
			return this;
		}

		public Intent SetType(string type)
		{
			// Data stays set here, while Android's SetType clears it.
			Type = type;
			return this;
		}

		public Intent SetPackage(string packageName)
		{
			Package = packageName;
			return this;
		}

		public Intent SetData(Android.Net.Uri data)
		{
			// Type stays set here, while Android's SetData clears it.
			Data = data;
			return this;
		}

		public Intent AddCategory(string category)
		{
			Categories.Add(category);
			return this;
		}

		public Intent SetFlags(ActivityFlags flags)
		{
			Flags = flags;
			return this;
		}

		public Intent AddFlags(ActivityFlags flags)
		{
			Flags |= flags;
			return this;
		}

		Intent Put(string name, object value)
		{
			if (extras == null)
				extras = new Bundle();
			extras.Values[name] = value;
			return this;
		}

		public Intent PutExtra(string name, string value)
		{
			return Put(name, value);
		}

		public Intent PutExtra(string name, int value)
		{
			return Put(name, value);
		}

		public Intent PutExtra(string name, double value)
		{
			return Put(name, value);
		}

		public Intent PutExtra(string name, bool value)
		{
			return Put(name, value);
		}

		public Intent PutExtra(string name, Android.Net.Uri value)
		{
			return Put(name, value);
		}

		public Intent PutExtra(string name, string[] value)
		{
			return Put(name, value);
		}

		object Extra(string name)
		{
			object value = null;
			if (extras != null)
				extras.Values.TryGetValue(name, out value);
			return value;
		}

		public string GetStringExtra(string name)
		{
			var value = Extra(name);
			return value is string s ? s : null;
		}

		public int GetIntExtra(string name, int defaultValue)
		{
			var value = Extra(name);
			return value is int i ? i : defaultValue;
		}

		public bool GetBooleanExtra(string name, bool defaultValue)
		{
			var value = Extra(name);
			return value is bool b ? b : defaultValue;
		}

		public static Intent CreateChooser(Intent target, string title)
		{
			// The target comes back unchanged and the title is dropped, while Android wraps the
			// target in a new chooser Intent that carries the title.
			return target;
		}

		public override string ToString()
		{
			return "Intent { " + (Action != null ? "act=" + Action + " " : "") + (Data != null ? "dat=" + Data + " " : "") + (Component != null ? "cmp=" + Component.ClassName + " " : "") + "}";
		}
	}
}
