using System;

namespace DrameTia
{
	// a row of the simple order templates: a product, its last sale and the detail ordered now
	public class Line
	{
		public Product Product { get; set; }
		public OrderDetail OrderDetail { get; set; }
		public double CurrentPrice { get; set; }
		public bool IsPriceFromSpecial { get; set; }
		public bool NewProduct { get; set; }
		public float PerWeek { get; set; }
		/// <summary>
		/// the last sale's date is text, not a DateTime, so it can't be compared or sorted as a
		/// date without parsing
		/// </summary>
		public string PreviousOrderedDate { get; set; }
		public double PreviousOrderedPrice { get; set; }
		public float PreviousOrderedQty { get; set; }
	}
}
