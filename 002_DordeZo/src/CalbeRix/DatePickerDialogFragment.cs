/*
 * Wraps an Android date picker dialog in a dialog fragment that starts at Date and can take a
 * minimum date and a custom coloured title. OnCreateDialog builds the dialog, and the fragment
 * itself is the date-set listener. A chosen date is raised through DateSet, with the new DateTime
 * passed as the sender. ForceDateSet fires whenever the dialog is dismissed.
 */
using System;

using Android.Content;
using Android.App;
using Android.OS;
using Android.Widget;

namespace CalbeRix
{
	public class DatePickerDialogFragment : DialogFragment, DatePickerDialog.IOnDateSetListener
	{
		private readonly Context _context;
		public DateTime Date { get; set; }
		private DateTime _minDate;
		private string title { get; set; }

		public event EventHandler DateSet;

		public event EventHandler ForceDateSet;

		public DatePickerDialogFragment(Context context, DateTime date)
		{
			_context = context;
			Date = date;
		}

		public DatePickerDialogFragment(Context context, DateTime date, DateTime minDate, string title = null)
		{
			_context = context;
			Date = date;
			_minDate = minDate;
			if (title != null)
			{
				this.title = title;
			}
		}

		public override Dialog OnCreateDialog(Bundle savedState)
		{
			var dialog = new DatePickerDialog(_context, this, Date.Year, Date.Month, Date.Day);
			dialog.DatePicker.DateTime = Date;
			// The two-argument constructor leaves _minDate at default(DateTime), which equals
			// MinValue, so no limit is applied then.
			if (_minDate != DateTime.MinValue)
			{
				// The picker's MinDate takes milliseconds since the Unix epoch in UTC, so the
				// local date is converted to UTC and measured from 1970-01-01.
				dialog.DatePicker.MinDate = (long)(_minDate.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
			}

			if (!string.IsNullOrEmpty(title))
			{
				TextView textView = new TextView(_context);
				var layOut = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, LinearLayout.LayoutParams.WrapContent);

				textView.SetTextColor(Android.Graphics.Color.White);
				textView.SetPadding(10, 5, 5, 0);
				textView.TextSize = 16;
				textView.Text = title;
				textView.LayoutParameters = layOut;
				textView.SetBackgroundColor(_context.Resources.GetColor(Resource.Color.lightBluePrimary));
				dialog.SetCustomTitle(textView);
			}

			return dialog;
		}

		public override void OnDismiss(IDialogInterface dialog)
		{
			base.OnDismiss(dialog);
			ForceDateSet?.Invoke(null, null);
		}

		public void OnDateSet(DatePicker view, int year, int month, int dayOfMonth)
		{
			// The picker reports months from 0, so month 0 and day 5 become January 5.
			DateSet?.Invoke(new DateTime(year, month + 1, dayOfMonth), null);
		}
	}
}
