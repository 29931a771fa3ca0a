/*
 * Builds a view of a consignment order detail in which each value comes from the detail's extra
 * fields when present, otherwise from the detail's own properties. Number parses with the
 * invariant culture and falls back when the field is missing or unreadable. Flag falls back only
 * when the field is empty, and otherwise reads "1" as true and anything else as false. The
 * detail's quantity goes to Sold, Return or Damaged depending on whether the detail is a credit
 * and damaged.
 */
using System;
using System.Globalization;

namespace DrameTia
{
	// a consignment line as the full consignment screen works it, kept in the detail's extra fields
	public class ConsStruct
	{
		public OrderDetail Detail { get; set; }
		public Product Product { get; set; }
		public float OldValue { get; set; }
		public float NewValue { get; set; }
		public float Count { get; set; }
		public float Sold { get; set; }
		public float Picked { get; set; }
		public float Return { get; set; }
		public float Damaged { get; set; }
		/// <summary>
		/// Price is read from the "oldprice" field and NewPrice from "price", so the keys do not
		/// match the property names.
		/// </summary>
		public double Price { get; set; }
		public double NewPrice { get; set; }
		public bool Set { get; set; }
		public bool Counted { get; set; }
		public bool Updated { get; set; }
		public bool SalesItem { get; set; }
		public bool CreditItem { get; set; }
		public bool NewPar { get; set; }
		public bool FromPar { get; set; }

		// the values the screen saved in the extra fields, else the detail's own
		public static ConsStruct GetStructFromDetail(OrderDetail detail)
		{
			string extra = detail.ExtraFields;
			// Example with no extra fields: a sale with Qty 5 gives Sold 5, Return 0, Damaged 0; a
			// damaged credit with Qty 5 gives Sold 0, Return 0, Damaged 5.
			return new ConsStruct
			{
				Detail = detail,
				Product = detail.Product,
				OldValue = Number("oldvalue", extra, detail.ConsignmentOld),
				NewValue = Number("newvalue", extra, detail.ConsignmentNew),
				Count = Number("count", extra, detail.ConsignmentCount),
				Sold = Number("sold", extra, detail.IsCredit ? 0 : detail.Qty),
				Picked = Number("picked", extra, detail.ConsignmentPicked),
				Return = Number("return", extra, detail.IsCredit && !detail.Damaged ? detail.Qty : 0),
				Damaged = Number("damaged", extra, detail.IsCredit && detail.Damaged ? detail.Qty : 0),
				Price = Number("oldprice", extra, detail.Price),
				NewPrice = Number("price", extra, detail.ConsignmentNewPrice),
				Set = Flag("set", extra, detail.ConsignmentSet),
				Counted = Flag("counted", extra, detail.ConsignmentCounted),
				Updated = Flag("updated", extra, detail.ConsignmentUpdated),
				SalesItem = Flag("salesitem", extra, detail.ConsignmentSalesItem),
				CreditItem = Flag("credititem", extra, detail.ConsignmentCreditItem),
				NewPar = Flag("newpar", extra, false),
				FromPar = Flag("frompar", extra, detail.ParLevelDetail)
			};
		}

		static float Number(string name, string extra, float otherwise)
		{
			float value;
			// The invariant culture reads "1.5" as one and a half whatever the device language.
			return float.TryParse(DataAccess.GetSingleUDF(name, extra), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : otherwise;
		}

		static double Number(string name, string extra, double otherwise)
		{
			double value;
			return double.TryParse(DataAccess.GetSingleUDF(name, extra), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : otherwise;
		}

		static bool Flag(string name, string extra, bool otherwise)
		{
			string value = DataAccess.GetSingleUDF(name, extra);
			// Example: "1" gives true, "0" or "yes" give false, and an empty value gives the
			// fallback, which for NewPar is false.
			return string.IsNullOrEmpty(value) ? otherwise : value == "1";
		}
	}
}
