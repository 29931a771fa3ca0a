/*
 * An offer's discount is a fixed amount or a percent; Percentage is another name for Percent.
 */
using System;

namespace DrameTia
{
	public enum DiscountType
	{
		Amount,
		Percent,
		Percentage = Percent
	}
}
