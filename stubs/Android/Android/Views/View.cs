// Stand-in for Android.Views.View (Mono.Android): a plain object with id, visibility, enabled state, tag,
// colours and click events; the device finds views by id or text and clicks them.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Util;

namespace Android.Views
{
	public class View : Java.Lang.Object
	{
		public const int NoId = -1;

		public View(Context context)
		{
			Id = NoId;
			Enabled = true;
		}

		public View(Context context, IAttributeSet attrs) : this(context)
		{
		}

		public virtual int Id { get; set; }

		public virtual ViewStates Visibility { get; set; }

		public virtual bool Enabled { get; set; }

		public virtual bool Focusable { get; set; }

		internal bool IsFocused;

		public virtual Java.Lang.Object Tag { get; set; }

		public virtual ViewGroup.LayoutParams LayoutParameters { get; set; }

		public virtual Drawable Background { get; set; }

		public virtual float TranslationY { get; set; }

		public virtual float ScaleX { get; set; } = 1;

		public virtual float ScaleY { get; set; } = 1;

		public virtual Color DrawingCacheBackgroundColor { get; set; }

		public int MeasuredHeight { get; private set; }

		internal ViewGroup Parent;

		// what a click does when the app set no Click of its own (a dialog's button closes the dialog)
		internal Action DefaultClick;

		internal View RootView
		{
			get
			{
				View view = this;
				while (view.Parent != null)
					view = view.Parent;
				return view;
			}
		}

		public virtual int Height
		{
			get { return LayoutParameters != null && LayoutParameters.Height > 0 ? LayoutParameters.Height : 0; }
		}

		public event EventHandler Click;

		public bool HasOnClickListeners
		{
			get { return Click != null; }
		}

		public event EventHandler<LongClickEventArgs> LongClick;

		public event EventHandler<FocusChangeEventArgs> FocusChange;

		public virtual bool PerformClick()
		{
			// A disabled view returns false without running Click, while Android's performClick
			// calls the listener even on a disabled view.
			if (!Enabled)
				return false;
			var handler = Click;
			if (handler != null)
				handler(this, EventArgs.Empty);
			else if (DefaultClick != null)
				DefaultClick();
			return handler != null || DefaultClick != null;
		}

		public virtual bool RequestFocus()
		{
			// Focus is always taken and true returned, even for a view that is not focusable or
			// not shown. Android returns false in those cases.
			var root = RootView as ViewGroup;
			if (root != null)
			{
				var old = root.FindFocus();
				if (old == this)
					return true;
				if (old != null)
				{
					old.IsFocused = false;
					old.OnFocusChanged(false);
				}
			}
			IsFocused = true;
			OnFocusChanged(true);
			return true;
		}

		public virtual void ClearFocus()
		{
			if (!IsFocused)
				return;
			IsFocused = false;
			OnFocusChanged(false);
		}

		void OnFocusChanged(bool hasFocus)
		{
			var handler = FocusChange;
			if (handler != null)
				handler(this, new FocusChangeEventArgs(hasFocus));
		}

		internal virtual View FindFocus()
		{
			return IsFocused ? this : null;
		}

		public virtual View FindViewById(int id)
		{
			// Android returns null for NoId, but here a view whose id is NoId matches it.
			return id == Id ? this : null;
		}

		public T FindViewById<T>(int id) where T : View
		{
			return (T)FindViewById(id);
		}

		public virtual void SetFocusable([Android.Runtime.GeneratedEnum] ViewFocusability focusable)
		{
			Focusable = focusable != ViewFocusability.NotFocusable;
		}

		// no real layout here: a view is one 48 px line, a group the lines of its shown children
		public void Measure(int widthMeasureSpec, int heightMeasureSpec)
		{
			var group = this as ViewGroup;
			int height = 0;
			if (group == null)
				height = 48;
			else
				foreach (var child in group.Children)
					if (child.Visibility != ViewStates.Gone)
					{
						child.Measure(widthMeasureSpec, heightMeasureSpec);
						height += child.MeasuredHeight;
					}
			MeasuredHeight = height;
		}

		/// <summary>
		/// This does nothing, so Background stays as it was; Android sets a colour drawable.
		/// </summary>
		public virtual void SetBackgroundColor(Color color)
		{
		}

		public virtual void SetBackgroundResource(int resid)
		{
		}

		public virtual void SetPadding(int left, int top, int right, int bottom)
		{
		}

		public virtual void RequestLayout()
		{
		}

		public static class MeasureSpec
		{
			public static int MakeMeasureSpec(int size, [Android.Runtime.GeneratedEnum] MeasureSpecMode mode)
			{
				return (size & 0x3FFFFFFF) | (int)mode;
			}
		}

		// named by a using static line of the app; the device has no drag and drop
		public class DragShadowBuilder : Java.Lang.Object
		{
		}

		public class LongClickEventArgs : EventArgs
		{
		}

		public class FocusChangeEventArgs : EventArgs
		{
			public FocusChangeEventArgs(bool hasFocus)
			{
				HasFocus = hasFocus;
			}

			public bool HasFocus { get; private set; }
		}
	}
}
