using System;
using Android.Widget;

namespace DrameTia
{
	// what a consignment row keeps in its views' tags: the detail, its position and its views
	public class CustomIndex : Java.Lang.Object
	{
		public OrderDetail OrderDetail { get; set; }
		public int Position { get; set; }
		public Button NewCons { get; set; }
		public Button Counted { get; set; }
		public Button Sold { get; set; }
		public Button Picked { get; set; }
		public Button More { get; set; }
	}
}
