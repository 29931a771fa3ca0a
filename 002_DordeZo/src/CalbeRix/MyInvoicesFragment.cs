using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Graphics;
using Java.IO;
using Android.Webkit;
using DrameTia;
using ElmetroMigration;

namespace CalbeRix
{
	/// <summary>
	/// This class represents the fragment that encapsulates the data grid view that lists all the invoices
	/// </summary>
	public abstract class MyInvoiceFragment : Fragment
	{
		/// <summary>
		/// Each concrete subclass must supply its own refresh, since this base holds no list state.
		/// </summary>
		public abstract void RefreshList();
	}
}
