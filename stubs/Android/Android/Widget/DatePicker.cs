// Stand-in for Android.Widget.DatePicker (Mono.Android): a date chooser: a year, a month (0-11) and a day.
using System;
using Android.Content;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
	public class DatePicker : FrameLayout
	{
		public DatePicker(Context context) : base(context)
		{
			DateTime = DateTime.Today;
		}

		public DatePicker(Context context, IAttributeSet attrs) : this(context)
		{
		}

		public DateTime DateTime { get; set; }

		public long MinDate { get; set; }

		public int Year
		{
			get { return DateTime.Year; }
		}

		public int Month
		{
			get { return DateTime.Month - 1; }
		}

		internal int DayOfMonth
		{
			get { return DateTime.Day; }
		}

		internal void UpdateDate(int year, int month, int dayOfMonth)
		{
			var first = new DateTime(year, 1, 1).AddMonths(month);
			DateTime = first.AddDays(Math.Min(dayOfMonth, DateTime.DaysInMonth(first.Year, first.Month)) - 1);
		}
	}
}
