using System;

namespace CalbeRix
{
	/// <summary>
	/// A screen that takes the DEX software's answer once it has delivered the orders.
	/// </summary>
	public interface IDexHandler
	{
		void HandleDexResponse(string results, string errors);
	}
}
