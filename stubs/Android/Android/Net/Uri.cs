// Stand-in for Android.Net.Uri (Mono.Android): a URI string such as file:///path, tel:... or geo:...
using System;
using System.Linq;

namespace Android.Net
{
	public class Uri : Java.Lang.Object
	{
		readonly string uriString;

		Uri(string uriString)
		{
			this.uriString = uriString;
		}

		public static Uri Parse(string uriString)
		{
			return new Uri(uriString);
		}

		public static Uri FromFile(Java.IO.File file)
		{
			var segments = file.AbsolutePath.Split('/').Select(System.Uri.EscapeDataString);
			return new Uri("file://" + string.Join("/", segments));
		}

		// the decoded path of a hierarchical URI (scheme://authority/path), else null
		public string Path
		{
			get
			{
				int start = uriString.IndexOf("://", StringComparison.Ordinal);
				if (start < 0)
					return null;
				int slash = uriString.IndexOf('/', start + 3);
				if (slash < 0)
					return string.Empty;
				int end = uriString.IndexOfAny(new[] { '?', '#' }, slash);
				return System.Uri.UnescapeDataString(end < 0 ? uriString.Substring(slash) : uriString.Substring(slash, end - slash));
			}
		}

		public override string ToString()
		{
			return uriString;
		}
	}
}
