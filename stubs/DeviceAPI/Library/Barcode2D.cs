// Stand-in for the DeviceAPI.Library namespace of the handheld's DeviceAPI (its built-in 2D scanner). One file
// imports it and calls none of it: the screens get their scans from the scan intent, so it has no members.
using System;

namespace DeviceAPI.Library
{
	public class Barcode2D
	{
	}
}
