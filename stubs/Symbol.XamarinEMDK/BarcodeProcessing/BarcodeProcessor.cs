// Stand-in for the Symbol.XamarinEMDK.BarcodeProcessing namespace of Zebra's EMDK for Xamarin. One file imports
// it and calls none of it: the screens get their scans from the scan intent, so it has no members.
using System;

namespace Symbol.XamarinEMDK.BarcodeProcessing
{
	public class BarcodeProcessor
	{
	}
}
