// Stand-in for the EMDK.Barcode namespace of Zebra's EMDK for Xamarin (the built-in scanner's manager). One file
// imports it and calls none of it: the screens get their scans from the scan intent, so it has no members.
using System;

namespace EMDK.Barcode
{
	public class BarcodeManager
	{
	}
}
