// Stand-in for Android.Widget.TextView (Mono.Android): a view with text; setting Text raises TextChanged and AfterTextChanged as typing does.
using System;
using Android.Content;
using Android.Graphics;
using Android.Text;
using Android.Text.Method;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
	public class TextView : View
	{
		string text = "";

		public TextView(Context context) : base(context)
		{
		}

		public TextView(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		public virtual string Text
		{
			get { return text; }
			set { SetText(value, BufferType.Normal); }
		}

		public virtual string Hint { get; set; }

		// the colour set with SetTextColor, for the device to show
		internal Color? TextColor;

		public virtual float TextSize { get; set; }

		public virtual InputTypes InputType { get; set; }

		public ITransformationMethod TransformationMethod { get; set; }

		public PaintFlags PaintFlags { get; set; }

		public virtual Typeface Typeface { get; set; }

		public int CurrentTextColor
		{
			get { return TextColor.HasValue ? TextColor.Value.ToArgb() : Color.Black.ToArgb(); }
		}

		public event EventHandler<TextChangedEventArgs> TextChanged;

		public event EventHandler<AfterTextChangedEventArgs> AfterTextChanged;

		public void SetText(string value, BufferType type)
		{
			value = value ?? "";
			// Equal text raises no events here, while Android's setText notifies its watchers even
			// for unchanged text.
			if (value == text)
				return;
			text = value;
			var changed = TextChanged;
			if (changed != null)
				changed(this, new TextChangedEventArgs());
			var after = AfterTextChanged;
			if (after != null)
				after(this, new AfterTextChangedEventArgs(null));
		}

		public virtual void SetTypeface(Typeface tf, [Android.Runtime.GeneratedEnum] TypefaceStyle style)
		{
			Typeface = tf;
		}

		/// <summary>
		/// This and the line, filter and autosize setters below do nothing here, unlike Android.
		/// </summary>
		public virtual void SetSelectAllOnFocus(bool selectAllOnFocus)
		{
		}

		public virtual void SetLines(int lines)
		{
		}

		public virtual void SetMinLines(int minLines)
		{
		}

		public virtual void SetMaxLines(int maxLines)
		{
		}

		public void SetAutoSizeTextTypeWithDefaults([Android.Runtime.GeneratedEnum] AutoSizeTextType autoSizeTextType)
		{
		}

		public virtual void SetFilters(IInputFilter[] filters)
		{
		}

		public virtual void SetTextColor(Color color)
		{
			TextColor = color;
		}

		public enum BufferType
		{
			Normal = 0
		}
	}
}
