/*
 * Shows a yes/no survey for one order and stores the answers in that order's extra fields.
 * OnCreate reads an order id from the intent extras, finds the order in DrameTia.Order.Orders, and
 * splits the configured question string on ";" into SurveyQuestion items. If the order is missing
 * or no questions are configured, it logs and finishes. The nested adapter draws each question
 * with two radio buttons whose tags refer back to the same SurveyQuestion objects, so their
 * handlers update the activity's list in place. Save_Click turns that list into a single
 * "SurveyQuestions=" entry and saves the order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using ElmetroMigration;
using Xamarin.Essentials;
using Application = Android.App.Application;


namespace CalbeRix
{
	[Activity(Label = "Survey")]
	public class SurveyLiteActivity : ElmetroActivity
    {
		public class SurveyQuestion
        {
			public string question { get; set; }
			/// <summary>
			/// Save_Click treats null as unanswered, but OnCreate starts every question at false.
			/// </summary>
			public bool? answer { get; set; }
		}
		class SurveyListAdapter : BaseAdapter
		{
			public SurveyListAdapter(SurveyLiteActivity context)
			{
				this.activity = context;
			}
			public override int Count
			{
				// The adapter is created only after OnCreate has filled questions, so this list is
				// set by the time the ListView asks for a count.
				get { return activity.questions.Count; }
			}

			public override Java.Lang.Object GetItem(int position)
			{
				return null;
			}

			public override long GetItemId(int position)
			{
				return position;
			}

			/// <summary>
			/// Every row reports itself as disabled, so the ListView treats no row as selectable.
			/// </summary>
			public override bool IsEnabled(int position)
			{
				return false;
			}

			/// <summary>
			/// Wraps a SurveyQuestion so it can be stored in a view's Tag, which only accepts a
			/// Java.Lang.Object.
			/// </summary>
			public class T : Java.Lang.Object
			{
				public SurveyQuestion qO { get; set; }
			}

			public override View GetView(int position, View convertView, ViewGroup parent)
			{
				var isNew = convertView == null;
				var v = convertView ?? activity.LayoutInflater.Inflate(Resource.Layout.SurveyLiteViewItem, parent, false);

				using (TextView labelQuestion = v.FindViewById<TextView>(Resource.Id.labelQuestion))
				using (RadioButton checkBoxNo = v.FindViewById<RadioButton>(Resource.Id.checkBoxNo))
				using (RadioButton checkBoxYes = v.FindViewById<RadioButton>(Resource.Id.checkBoxYes))
				{
					SurveyQuestion surveyQuestion = activity.questions[position];
					labelQuestion.Text = surveyQuestion.question;

					checkBoxNo.Tag = new T() { qO = surveyQuestion };
					checkBoxYes.Tag = new T() { qO = surveyQuestion };

					if (surveyQuestion.answer != null)
                    {
						if(surveyQuestion.answer == true)
                        {
							checkBoxYes.Checked = true;
							checkBoxNo.Checked = false;
                        }
						else
                        {
							checkBoxYes.Checked = false;
							checkBoxNo.Checked = true;
						}
                    }

					checkBoxNo.CheckedChange += CheckBoxNo_CheckedChange;
					checkBoxYes.CheckedChange += CheckBoxYes_CheckedChange;

					return v;
				}
			}

			private void CheckBoxYes_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
			{
				var button = sender as RadioButton;

				T tag = button.Tag as T;
				// Only the transition to checked writes an answer; when this button is unchecked
				// because No was chosen, the No handler writes false.
				if(e.IsChecked)
					tag.qO.answer = true;
            }

			private void CheckBoxNo_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
			{
				var button = sender as RadioButton;

				T tag = button.Tag as T;
				if (e.IsChecked)
					tag.qO.answer = false;
			}

			SurveyLiteActivity activity;
		}

		DrameTia.Order order;

		private ListView listView;
		private Button Cancel, Save;
		private SurveyListAdapter adapter;
		public const string orderIdIntent = "orderId";

		List<SurveyQuestion> questions;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

			SetContentView(Resource.Layout.SurveyLite);
			
			listView = FindViewById<ListView>(Resource.Id.listView1);
			Cancel = FindViewById<Button>(Resource.Id.buttonCancel);
			Save = FindViewById<Button>(Resource.Id.buttonSave);

			Cancel.Click += Cancel_Click;
			Save.Click += Save_Click;

			int orderId = 0;

			// If the extra is absent, orderId stays 0 and the lookup below searches for an order
			// with OrderId 0.
			if (Intent.Extras != null && Intent.Extras.Get(orderIdIntent) != null)
			{
				orderId = Convert.ToInt32(Intent.Extras.Get(orderIdIntent).ToString());
			}

			order = DrameTia.Order.Orders.FirstOrDefault(x => x.OrderId == orderId);

			if (order == null)
			{
				var message = "Not found intent for Survey Lite activity";

				DrameTia.Logger.CreateLog(message);

				Finish();

				return;
			}

			if (string.IsNullOrEmpty(DrameTia.Config.SurveyQuestions))
			{
				var message = "No survey questions on salesman line";

				DrameTia.Logger.CreateLog(message);

				Finish();

				return;
			}

			questions = new List<SurveyQuestion>();

			// For example, "Q1;Q2" yields two questions, while "Q1;Q2;" also yields a third
			// question with empty text.
			var list = DrameTia.Config.SurveyQuestions.Split(";").ToList();
			foreach (var q in list)
				questions.Add(new SurveyQuestion() { answer = false, question = q });

			adapter = new SurveyListAdapter(this);
			listView.Adapter = adapter;
		}

        private void Save_Click(object sender, EventArgs e)
        {
            if (questions.All(x => x.answer != null))
			{
				// Any earlier SurveyQuestions entry is removed first, so saving twice replaces the
				// entry instead of adding a second one. A "|" separator is added only when other
				// fields remain.
				order.ExtraFields = DrameTia.DataAccess.RemoveSingleUDF("SurveyQuestions", order.ExtraFields);
				if (!string.IsNullOrEmpty(order.ExtraFields))
				{ 
					order.ExtraFields += "|SurveyQuestions=";
				}
				else
				{
					order.ExtraFields += "SurveyQuestions=";
				}

				string str = string.Empty;
				// For example, Q1 answered yes and Q2 answered no build "Q1;Y;Q2;N;". The line
				// after the loop drops the final ";" to give "Q1;Y;Q2;N".
				foreach (var q in questions)
				{
					str += q.question + ";" + (q.answer == true ? "Y" : "N") + ";";
				}
				str = str.Remove(str.Length - 1);

				order.ExtraFields += str;

				order.Save();

				Finish();

				return;
			}

			this.DisplayDialog("Warning", "Please answer all the survey questions to submit it!");
        }

        private void Cancel_Click(object sender, EventArgs e)
        {
			// The callback passed here finishes the activity without saving any answers.
			this.DisplayDialog(GetString(Resource.String.logout), "Are you sure you want to leave this survey?", false,
			GetString(Resource.String.yes), GetString(Resource.String.no),
			(object btnSender, Android.Content.DialogClickEventArgs eb) =>
			{
				Finish();
				return;
			});

		}
    }
}
