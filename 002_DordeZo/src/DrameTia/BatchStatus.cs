/*
 * A batch is either open or locked.
 */
using System;

namespace DrameTia
{
	public enum BatchStatus
	{
		Open,
		Locked
	}
}
