using System;

namespace DrameTia
{
	// where a reason is offered, as bits of Reason.AvailableIn
	[Flags]
	public enum ReasonType
	{
		Return = 1,
		Dump = 2,
		No_Delivery = 4,
		No_Service = 8,
		ReShip = 16,
		Credit_Return = Return,
		CreditNotSalable = Return,
		Damaged = Dump,
		Damaged_Items = Dump,
		CreditDamage = Dump
	}
}
