namespace CalbeRix
{
	/// <summary>
	/// The payments tab when Config.BetaFragments: the same list of payments as PaymentFragment.
	/// </summary>
	public class NewPaymentFragment : PaymentFragment
	{
	}
}
