// Stand-in for Microsoft.AppCenter.Analytics.Analytics (App Center): four files import the namespace and call
// none of it, so it has no members.
using System;

namespace Microsoft.AppCenter.Analytics
{
	public static class Analytics
	{
	}
}
