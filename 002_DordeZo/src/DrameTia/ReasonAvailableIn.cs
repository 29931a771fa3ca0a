using System;

namespace DrameTia
{
	// the bit of Reason.AvailableIn for the reasons of damaged credits
	public enum ReasonAvailableIn
	{
		Credit = 32
	}
}
