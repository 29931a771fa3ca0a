// Stand-in for the SocketMobile.Capture.Types namespace of Socket Mobile's Capture SDK (a scan's decoded data).
// One file imports it and calls none of it, so it has no members.
using System;

namespace SocketMobile.Capture.Types
{
	public class DecodedData
	{
	}
}
