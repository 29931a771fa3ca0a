// Stand-in for Android.Views.ViewGroup (Mono.Android): a view holding child views.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Util;

namespace Android.Views
{
	public abstract class ViewGroup : View
	{
		internal readonly List<View> Children = new List<View>();

		protected ViewGroup(Context context) : base(context)
		{
		}

		protected ViewGroup(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		public DescendantFocusability DescendantFocusability { get; set; }

		public virtual void AddView(View child)
		{
			AddView(child, -1);
		}

		public virtual void AddView(View child, int index)
		{
			if (child.Parent != null)
				throw new InvalidOperationException("The specified child already has a parent. You must call removeView() on the child's parent first.");
			child.Parent = this;
			// An index above the child count appends here, while Android throws
			// IndexOutOfBoundsException.
			if (index < 0 || index > Children.Count)
				Children.Add(child);
			else
				Children.Insert(index, child);
		}

		public virtual void RemoveView(View view)
		{
			if (Children.Remove(view))
				view.Parent = null;
		}

		public virtual void RemoveAllViews()
		{
			foreach (var child in Children)
				child.Parent = null;
			Children.Clear();
		}

		public virtual void RemoveAllViewsInLayout()
		{
			RemoveAllViews();
		}

		public override View FindViewById(int id)
		{
			if (id == Id)
				return this;
			foreach (var child in Children.ToList())
			{
				var found = child.FindViewById(id);
				if (found != null)
					return found;
			}
			return null;
		}

		internal override View FindFocus()
		{
			if (IsFocused)
				return this;
			return Children.Select(c => c.FindFocus()).FirstOrDefault(f => f != null);
		}

		public class LayoutParams : Java.Lang.Object
		{
			public const int MatchParent = -1;
			public const int WrapContent = -2;

			public LayoutParams(int width, int height)
			{
				Width = width;
				Height = height;
			}

			public int Width { get; set; }

			public int Height { get; set; }
		}

		public class MarginLayoutParams : LayoutParams
		{
			public MarginLayoutParams(int width, int height) : base(width, height)
			{
			}

			/// <summary>
			/// The margins are ignored here, while Android stores them in the margin fields.
			/// </summary>
			public virtual void SetMargins(int left, int top, int right, int bottom)
			{
			}
		}
	}
}
