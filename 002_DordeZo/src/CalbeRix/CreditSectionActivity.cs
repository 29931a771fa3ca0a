using Android.App;
using Android.Content.PM;

namespace CalbeRix
{
	/// <summary>
	/// The credit items of an order (extras orderId and lastDetail): the screen is MineRenOrderCreditActivity, which no one
	/// starts by its own name; the add-item screens and the templates come back here by this one.
	/// </summary>
	[Activity(Label = "@string/addCreditItems", MainLauncher = false, LaunchMode = LaunchMode.SingleTop)]
	public class CreditSectionActivity : MineRenOrderCreditActivity
	{
	}
}
