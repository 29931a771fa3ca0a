/*
 * Appends timestamped lines to Config.LogFile under a single lock, so lines from concurrent
 * callers don't interleave, and rotates the file once it grows past MaxLogSize.
 */
using System;
using System.Globalization;
using System.IO;

namespace DrameTia
{
	public static class Logger
	{
		const long MaxLogSize = 1024 * 1024;

		static readonly object locker = new object();

		// Appends a line to the app's log file; a full log becomes the previous one.
		public static void CreateLog(string message)
		{
			lock (locker)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(Config.LogFile));

				var info = new FileInfo(Config.LogFile);
				// The size is checked before writing, so the log can pass 1 MB by one line; the
				// next call copies it over the previous log and starts a new one.
				if (info.Exists && info.Length > MaxLogSize)
				{
					File.Copy(Config.LogFile, Config.LogFilePrevious, true);
					File.Delete(Config.LogFile);
				}

				using (var writer = new StreamWriter(Config.LogFile, true))
					writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + message);
			}
		}

		public static void CreateLog(Exception ex)
		{
			CreateLog(ex.ToString());
		}

		public static void ClearFile()
		{
			lock (locker)
			{
				if (File.Exists(Config.LogFile))
					File.Delete(Config.LogFile);
				if (File.Exists(Config.LogFilePrevious))
					File.Delete(Config.LogFilePrevious);
			}
		}
	}
}
