using System;

namespace CalbeRix
{
	/// <summary>
	/// Hands the DEX software's answer to the screen waiting for it, while there is one.
	/// </summary>
	public class DexReceiver : Java.Lang.Object
	{
		public IDexHandler DexHandler { get; set; }

		public void OnDexFinished(string results, string errors)
		{
			var handler = DexHandler;
			if (handler != null)
				handler.HandleDexResponse(results, errors);
		}
	}
}
