/*
 * Bit flags of what a salesman does; several can be set at once.
 */
using System;

namespace DrameTia
{
	[Flags]
	public enum SalesmanRole
	{
		Driver = 1,
		Presale = 2,
		DSD = 4
	}
}
