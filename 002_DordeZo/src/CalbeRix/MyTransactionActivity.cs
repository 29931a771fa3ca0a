/*
 * Abstract Android fragment base that requires each concrete subclass to supply its own UI
 * refresh.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace CalbeRix
{
	public abstract class MyTransactionsFragment : Android.App.Fragment
	{
		/// <summary>
		/// Declared abstract, so callers can refresh any subclass through this base type.
		/// </summary>
		public abstract void RefreshUI();
	}
}
