// Stand-in for Xamarin.Essentials.Connectivity (Xamarin.Essentials): the network this machine is on.
// An interface that is up with a gateway gives Internet, one without a gateway Local, none at all None.
using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace Xamarin.Essentials
{
	public static class Connectivity
	{
		public static NetworkAccess NetworkAccess
		{
			get
			{
				var up = NetworkInterface.GetAllNetworkInterfaces()
					.Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
					.ToList();

				if (up.Count == 0)
					return NetworkAccess.None;

				return up.Any(n => n.GetIPProperties().GatewayAddresses.Count > 0) ? NetworkAccess.Internet : NetworkAccess.Local;
			}
		}
	}
}
