using Android.App;

namespace CalbeRix
{
	/// <summary>
	/// The transfer on or off the truck (extra action) when Config.LoadLotInTransfer: the screen is NewTransferActivity,
	/// which keeps the lots of each line itself.
	/// </summary>
	[Activity(Label = "@string/inventoryTransfer", MainLauncher = false, LaunchMode = Android.Content.PM.LaunchMode.SingleTop)]
	public class TransferOnOffActivity : NewTransferActivity
	{
	}
}
