/*
 * Transfer direction; Transfer files store it as its number, On 0, Off 1.
 */
using System;

namespace DrameTia
{
	public enum TransferAction
	{
		On,
		Off
	}
}
