// Stand-in for Android.App.DatePickerDialog (Mono.Android): a dialog with a DatePicker; its OK button hands the date to the listener.
using System;
using Android.Content;
using Android.Widget;

namespace Android.App
{
	public class DatePickerDialog : AlertDialog
	{
		public DatePickerDialog(Context context, IOnDateSetListener listener, int year, int monthOfYear, int dayOfMonth) : base(context)
		{
			DatePicker = new DatePicker(context);
			DatePicker.UpdateDate(year, monthOfYear, dayOfMonth);
			ContentView = DatePicker;
			SetButton((int)DialogButtonType.Positive, "OK", (sender, e) => listener.OnDateSet(DatePicker, DatePicker.Year, DatePicker.Month, DatePicker.DayOfMonth));
			SetButton((int)DialogButtonType.Negative, "Cancel", null);
		}

		public DatePicker DatePicker { get; private set; }

		public interface IOnDateSetListener
		{
			void OnDateSet(DatePicker view, int year, int month, int dayOfMonth);
		}
	}
}
