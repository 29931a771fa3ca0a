using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Android.App;
using Android.Content;
using DrameTia;

namespace CalbeRix
{
	/// <summary>
	/// What every screen does the same way: its dialogs, the product a scanned code names, the company of a sale, the DEX answer.
	/// </summary>
	public static class ActivityExtensionMethods
	{
		// the extra where the DataWedge scanner puts the code it read, in the Intent of the screen's own action
		const string DataWedgeDataExtra = "com.motorolasolutions.emdk.datawedge.data_string";

		public static AlertDialog DisplayDialog(this Activity activity, string title, string message, EventHandler<DialogClickEventArgs> okHandler = null)
		{
			var builder = new AlertDialog.Builder(activity);
			builder.SetTitle(title);
			builder.SetMessage(message);
			builder.SetPositiveButton(activity.GetString(Resource.String.ok), okHandler ?? delegate
			{
			});
			builder.SetCancelable(okHandler == null);

			var dialog = builder.Create();
			activity.RunOnUiThread(dialog.Show);
			return dialog;
		}

		public static AlertDialog DisplayDialog(this Activity activity, string title, string message, bool cancelable, string positiveText, string negativeText,
			EventHandler<DialogClickEventArgs> positiveHandler, EventHandler<DialogClickEventArgs> negativeHandler = null)
		{
			var builder = new AlertDialog.Builder(activity);
			builder.SetTitle(title);
			builder.SetMessage(message);
			builder.SetPositiveButton(positiveText, positiveHandler ?? delegate
			{
			});
			if (!string.IsNullOrEmpty(negativeText))
				builder.SetNegativeButton(negativeText, negativeHandler ?? delegate
				{
				});
			builder.SetCancelable(cancelable);

			var dialog = builder.Create();
			activity.RunOnUiThread(dialog.Show);
			return dialog;
		}

		/// <summary>
		/// The products whose UPC or code is the scanned one; those already in the order come first.
		/// </summary>
		public static List<Product> FindScannedProducts(this Activity activity, string code, Order order)
		{
			if (string.IsNullOrEmpty(code))
				return new List<Product>();

			code = code.Trim();
			string withoutZeros = code.TrimStart('0');
			var products = Product.Products.Where(x => x.CategoryId != 0 && (x.Upc == code || x.Code == code
				|| (!string.IsNullOrEmpty(x.Upc) && x.Upc.TrimStart('0') == withoutZeros && withoutZeros.Length > 0))).ToList();

			if (order != null)
				products = products.OrderBy(x => order.Details.Any(d => d.Product.ProductId == x.ProductId) ? 0 : 1).ToList();

			return products;
		}

		public static List<Product> FindScannedProducts(this Activity activity, string intentAction, Intent intent, ref string code)
		{
			code = ScannedCode(intentAction, intent);
			return activity.FindScannedProducts(code, null);
		}

		// FindScannedProduct(code, null) is this one, not the Intent's
		[OverloadResolutionPriority(1)]
		public static Product FindScannedProduct(this Activity activity, string code, Order order = null)
		{
			return activity.FindScannedProducts(code, order).FirstOrDefault();
		}

		public static Product FindScannedProduct(this Activity activity, string intentAction, Intent intent, Order order = null)
		{
			return activity.FindScannedProduct(ScannedCode(intentAction, intent), order);
		}

		/// <summary>
		/// Presses the trigger of the DataWedge scanner from the screen's scan button.
		/// </summary>
		public static void CreateMotorolaScannerIntent(this Activity activity)
		{
			var intent = new Intent("com.motorolasolutions.emdk.datawedge.api.ACTION_SOFTSCANTRIGGER");
			intent.PutExtra("com.motorolasolutions.emdk.datawedge.api.EXTRA_PARAMETER", "TOGGLE_SCANNING");
			activity.SendBroadcast(intent);
		}

		// the code a DataWedge scanner sent in the screen's own Intent
		static string ScannedCode(string intentAction, Intent intent)
		{
			if (intent == null || intent.Action != intentAction)
				return string.Empty;

			var code = intent.GetStringExtra(DataWedgeDataExtra);
			return code != null ? code.Trim() : string.Empty;
		}

		/// <summary>
		/// Lets the user pick the company of the sale among those the salesman and the client share; with one or none there is nothing to pick.
		/// </summary>
		public static void SelectCompanyDialog(this Activity activity, int salesmanId, int clientId, Action onSelected, string selectedCompanyId, Action onCancel = null)
		{
			var companies = SalesmanAvailableCompany.GetCompanies(salesmanId, clientId);
			if (companies.Count <= 1)
			{
				if (companies.Count == 1)
					CompanyInfo.SelectedCompany = companies[0];
				onSelected();
				return;
			}

			int which = companies.FindIndex(x => x.CompanyId.ToString() == selectedCompanyId);

			var builder = new AlertDialog.Builder(activity);
			builder.SetTitle(activity.GetString(Resource.String.pleaseselect));
			builder.SetSingleChoiceItems(companies.Select(x => x.CompanyName).ToArray(), which, (sender, e) =>
			{
				which = e.Which;
			});
			builder.SetPositiveButton(activity.GetString(Resource.String.ok), (sender, e) =>
			{
				if (which < 0)
				{
					if (onCancel != null)
						onCancel();
					return;
				}

				CompanyInfo.SelectedCompany = companies[which];
				onSelected();
			});
			builder.SetNegativeButton(activity.GetString(Resource.String.cancel), (sender, e) =>
			{
				if (onCancel != null)
					onCancel();
			});
			builder.SetCancelable(false);
			builder.Create().Show();
		}

		public static void SelectCompanyDialog(this Activity activity, int clientId, Action onSelected, string selectedCompanyId)
		{
			activity.SelectCompanyDialog(Config.SalesmanId, clientId, onSelected, selectedCompanyId);
		}

		/// <summary>
		/// The DEX software's answer: the invoice numbers it delivered (one a line) and its errors. The orders it did not deliver are not dexed.
		/// </summary>
		public static void HandleDexResponse(this Activity activity, string results, string errors, List<Order> orders)
		{
			var delivered = (results ?? string.Empty).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToList();

			foreach (var order in orders.Where(x => x.Dexed && !delivered.Contains(x.PrintedOrderId)))
			{
				order.Dexed = false;
				order.Save();
			}

			if (!string.IsNullOrEmpty(errors))
				activity.DisplayDialog(activity.GetString(Resource.String.error), errors);
		}
	}
}
