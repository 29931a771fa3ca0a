// Stand-in for Xamarin.Essentials.NetworkAccess (Xamarin.Essentials): what Connectivity.NetworkAccess answers.
using System;

namespace Xamarin.Essentials
{
	public enum NetworkAccess
	{
		None,
		Local,
		Internet
	}
}
