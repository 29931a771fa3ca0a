// Stand-in for ZXing.Mobile.MobileBarcodeScanner (ZXing.Net.Mobile): the camera barcode scanner. Scan opens the
// device's camera and answers the code it reads as ZXing's Result; the camera here is the device's: it reads the
// code the device gives (Read) while a scan is open, and closing the camera without a code (Close) answers null.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZXing.Mobile
{
	public class MobileBarcodeScanner
	{
		// the scan the camera is open for
		static TaskCompletionSource<Result> open;

		// the UI thread's context the scan is awaited on: the wait for a code is the user's, not running work of the app
		static SynchronizationContext awaiting;

		public Task<Result> Scan()
		{
			open = new TaskCompletionSource<Result>();
			awaiting = SynchronizationContext.Current;
			awaiting?.OperationCompleted();
			return open.Task;
		}

		// the open camera reads the code; false when no scan is open
		public static bool Read(string text, BarcodeFormat format)
		{
			return Close(new Result(text, null, null, format));
		}

		// the camera closes with the code read, or none (the user went back); false when no scan is open
		public static bool Close(Result result = null)
		{
			var scan = open;
			if (scan == null)
				return false;
			open = null;
			awaiting?.OperationStarted();
			scan.SetResult(result);
			return true;
		}
	}
}
