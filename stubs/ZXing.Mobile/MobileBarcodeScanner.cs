// Stand-in for ZXing.Mobile.MobileBarcodeScanner (ZXing.Net.Mobile): the camera barcode scanner. The files only
// import the namespace (BarcodeReaderActivity is empty); no member of the scanner is called, so it has none.
using System;

namespace ZXing.Mobile
{
	public class MobileBarcodeScanner
	{
	}
}
