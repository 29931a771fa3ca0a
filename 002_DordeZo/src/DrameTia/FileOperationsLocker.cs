using System;

namespace DrameTia
{
	// one lock for every read and write of the app's data files
	public static class FileOperationsLocker
	{
		public static readonly object lockFilesObject = new object();
	}
}
