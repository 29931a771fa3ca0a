using System;
using System.Collections.Generic;

namespace DrameTia
{
	// the earlier visits of the assets, by "clientId,productId"
	public class AssetTrackingHistory
	{
		public static Dictionary<string, List<AssetTracking>> AssetTrackingHistories = new Dictionary<string, List<AssetTracking>>();
	}
}
