namespace CalbeRix
{
	/// <summary>
	/// The invoices tab when Config.BetaFragments: the same list of open invoices as InvoicesFragment.
	/// </summary>
	public class NewInvoiceFragment : InvoicesFragment
	{
	}
}
