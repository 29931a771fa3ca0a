using System;
using Android.Content;
using DrameTia;

namespace CalbeRix
{
	/// <summary>
	/// Listens to the broadcast the DEX software (VersatileDEX) sends when it has finished with the route data the app gave it:
	/// the invoices it delivered in ResultsExtra, its errors in ErrorsExtra.
	/// </summary>
	public class DexClientListener : BroadcastReceiver
	{
		public const string ResultsExtra = "results";
		public const string ErrorsExtra = "errors";

		readonly DexReceiver receiver;

		public DexClientListener(DexReceiver receiver)
		{
			this.receiver = receiver;
		}

		public override void OnReceive(Context context, Intent intent)
		{
			var results = intent.GetStringExtra(ResultsExtra);
			var errors = intent.GetStringExtra(ErrorsExtra);
			Logger.CreateLog("DEX finished. Results: " + results + " Errors: " + errors);

			receiver.OnDexFinished(results, errors);
		}
	}
}
