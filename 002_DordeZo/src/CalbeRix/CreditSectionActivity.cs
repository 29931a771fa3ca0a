using System.Linq;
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
		protected override void OnStart()
		{
			// an add-item screen brought this screen up with none open (its item was chosen from the order's own screen): this
			// screen takes the place of the screens that chose it, so that its buttons open the categories and products anew
			// instead of those screens' states coming back (LoadNextActivity)
			var orderScreen = order == null ? null : ActivityState.States.FirstOrDefault(x => x.State.ContainsKey(orderIdIntent)
				&& x.State[orderIdIntent] == order.OrderId.ToString());
			if (orderScreen != null && ActivityState.GetState(GetType().FullName) == null)
				ActivityState.RemoveStatesUntilGetType(orderScreen.ActivityType);

			base.OnStart();
		}
	}
}
