using System;

namespace CalbeRix
{
	/// <summary>
	/// The Socket Mobile Bluetooth scanner that the scanner setup pairs (SetupScanner, Step6Activity).
	/// DeviceConnected is raised when a paired scanner connects; the device has no such scanner, so it never is.
	/// </summary>
	public class SocketMobileWorker
	{
		public event EventHandler DeviceConnected;
	}
}
