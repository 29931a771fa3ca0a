using System;
using System.Text.RegularExpressions;
using Android.Content;
using DordeZo;

namespace DrameTia
{
	// the names the screens show for the app's enums
	public static class MyExtensions
	{
		public static string ToString(this DiscountType type, Context context)
		{
			return context.GetString(type == DiscountType.Amount ? Resource.String.discount_amount : Resource.String.discount_percent);
		}

		// an order taken as a presale is an order; delivered now it is an invoice
		public static string ToString(this OrderType type, Context context, bool asPresale = false)
		{
			switch (type)
			{
				case OrderType.Order:
					return context.GetString(asPresale ? Resource.String.sales_order : Resource.String.invoice);
				case OrderType.Credit:
					return context.GetString(asPresale ? Resource.String.credit_order : Resource.String.credit_invoice);
				case OrderType.Return:
					return context.GetString(Resource.String.Return);
				case OrderType.Consignment:
					return context.GetString(Resource.String.consignment).Trim(' ', ':', '"');
				case OrderType.NoService:
					return context.GetString(Resource.String.noservice);
				case OrderType.Quote:
					return context.GetString(Resource.String.__quote);
				case OrderType.PreSale:
					return context.GetString(Resource.String.presale);
				case OrderType.Cash:
					return context.GetString(Resource.String.cash);
				default:
					return type.ToString();
			}
		}

		// a name, an @ and a domain with a dot in it, no spaces
		public static bool IsValidEmail(this string email)
		{
			return Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
		}
	}
}
