// Stand-in for Java.IO.File (Mono.Android): a path on this machine's file system.
using System;

namespace Java.IO
{
	public class File : Java.Lang.Object
	{
		readonly string path;

		public File(string pathname)
		{
			path = pathname;
		}

		public string AbsolutePath
		{
			get { return System.IO.Path.GetFullPath(path); }
		}
	}
}
