// Stand-in for SocketMobile.Capture's CaptureHelper (Socket Mobile's Capture SDK for the Bluetooth scanner). Four
// files import the namespace and call none of it (the scanner is reached through SocketMobileWorker), so it has no members.
using System;

namespace SocketMobile.Capture
{
	public class CaptureHelper
	{
	}
}
