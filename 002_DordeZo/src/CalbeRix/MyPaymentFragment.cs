using Android.App;

namespace CalbeRix
{
	/// <summary>
	/// The base of the fragment of the main screen's payments tab.
	/// </summary>
	public abstract class MyPaymentFragment : Fragment
	{
	}
}
