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

		DateTime date;
		long minDate;

		// a day before MinDate can't be chosen: the picker stays at MinDate's day
		public DateTime DateTime
		{
			get { return date; }
			// MinDate 0 means no minimum here; Android takes 0 as 1970-01-01.
			set { date = minDate != 0 && value.Date < Min ? Min : value; }
		}

		// milliseconds from 1970-01-01
		public long MinDate
		{
			get { return minDate; }
			set
			{
				minDate = value;
				DateTime = date;
			}
		}

		DateTime Min
		{
			get { return new DateTime(1970, 1, 1).AddMilliseconds(minDate).Date; }
		}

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
