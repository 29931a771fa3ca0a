// Stand-in for the DeviceAPI.Camera namespace of the handheld's DeviceAPI (scanning with its camera). One file
// imports it and calls none of it, so it has no members.
using System;

namespace DeviceAPI.Camera
{
	public class CameraScanner
	{
	}
}
