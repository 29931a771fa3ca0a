// Stand-in for Android.App.AlertDialog (Mono.Android): a dialog with title, message, a list of items or a view, and up to three buttons the device can press.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Views;
using Android.Widget;

namespace Android.App
{
	/// <summary>
	/// Keeps the dialog's parts in fields that the device reads: the Builder stores each setter as
	/// a step and applies them in order to a new dialog at Create, buttons are keyed by their
	/// DialogButtonType value, a button press runs its handler and then dismisses, and PickItem
	/// toggles a multi-choice item, marks a single-choice item, or dismisses after a plain item.
	/// </summary>
	public class AlertDialog : Dialog
	{
		internal string Message;
		internal string[] Items;
		internal int CheckedItem = -1;
		internal bool[] CheckedItems;
		internal EventHandler<DialogClickEventArgs> ItemClick;
		internal EventHandler<DialogMultiChoiceClickEventArgs> MultiChoiceClick;
		internal bool SingleChoice;
		internal View CustomTitle;
		internal readonly SortedDictionary<int, Button> Buttons = new SortedDictionary<int, Button>();

		protected AlertDialog(Context context) : base(context)
		{
		}

		public void SetMessage(string message)
		{
			Message = message;
		}

		public Button GetButton(int whichButton)
		{
			Button button;
			return Buttons.TryGetValue(whichButton, out button) ? button : null;
		}

		public void SetCustomTitle(View customTitleView)
		{
			CustomTitle = customTitleView;
		}

		// a button that calls its handler then closes the dialog, unless the app sets its own Click
		internal void SetButton(int which, string text, EventHandler<DialogClickEventArgs> handler)
		{
			var button = new Button(Context);
			button.Text = text;
			button.DefaultClick = () =>
			{
				if (handler != null)
					handler(this, new DialogClickEventArgs(which));
				Dismiss();
			};
			Buttons[which] = button;
		}

		// the device picks item N of the list
		internal void PickItem(int which)
		{
			if (CheckedItems != null)
			{
				CheckedItems[which] = !CheckedItems[which];
				if (MultiChoiceClick != null)
					MultiChoiceClick(this, new DialogMultiChoiceClickEventArgs(which, CheckedItems[which]));
				return;
			}
			if (SingleChoice)
				CheckedItem = which;
			if (ItemClick != null)
				ItemClick(this, new DialogClickEventArgs(which));
			if (!SingleChoice)
				Dismiss();
		}

		public class Builder : Java.Lang.Object
		{
			readonly Context context;
			readonly List<Action<AlertDialog>> steps = new List<Action<AlertDialog>>();

			public Builder(Context context)
			{
				this.context = context;
			}

			Builder Step(Action<AlertDialog> step)
			{
				steps.Add(step);
				return this;
			}

			public Builder SetTitle(string title)
			{
				return Step(d => d.TitleText = title);
			}

			public Builder SetTitle(int titleId)
			{
				return SetTitle(context.GetString(titleId));
			}

			public Builder SetMessage(string message)
			{
				return Step(d => d.Message = message);
			}

			public Builder SetMessage(int messageId)
			{
				return SetMessage(context.GetString(messageId));
			}

			public Builder SetCancelable(bool cancelable)
			{
				return Step(d => d.SetCancelable(cancelable));
			}

			public Builder SetView(View view)
			{
				return Step(d => d.ContentView = view);
			}

			public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler)
			{
				return Step(d => d.SetButton((int)DialogButtonType.Positive, text, handler));
			}

			public Builder SetPositiveButton(int textId, EventHandler<DialogClickEventArgs> handler)
			{
				return SetPositiveButton(context.GetString(textId), handler);
			}

			public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler)
			{
				return Step(d => d.SetButton((int)DialogButtonType.Negative, text, handler));
			}

			public Builder SetNegativeButton(int textId, EventHandler<DialogClickEventArgs> handler)
			{
				return SetNegativeButton(context.GetString(textId), handler);
			}

			public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler)
			{
				return Step(d => d.SetButton((int)DialogButtonType.Neutral, text, handler));
			}

			public Builder SetItems(string[] items, EventHandler<DialogClickEventArgs> handler)
			{
				return Step(d =>
				{
					d.Items = items;
					d.ItemClick = handler;
				});
			}

			public Builder SetSingleChoiceItems(string[] items, int checkedItem, EventHandler<DialogClickEventArgs> handler)
			{
				return Step(d =>
				{
					d.Items = items;
					d.CheckedItem = checkedItem;
					d.SingleChoice = true;
					d.ItemClick = handler;
				});
			}

			public Builder SetMultiChoiceItems(string[] items, bool[] checkedItems, EventHandler<DialogMultiChoiceClickEventArgs> handler)
			{
				return Step(d =>
				{
					d.Items = items;
					d.CheckedItems = checkedItems;
					d.MultiChoiceClick = handler;
				});
			}

			public AlertDialog Create()
			{
				var dialog = new AlertDialog(context);
				foreach (var step in steps)
					step(dialog);
				return dialog;
			}

			public AlertDialog Show()
			{
				var dialog = Create();
				dialog.Show();
				return dialog;
			}
		}
	}
}
