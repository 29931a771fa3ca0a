using System;
using System.Globalization;
using System.Linq;
using DrameTia;

namespace CalbeRix
{
	/// <summary>
	/// What a scanned QR code says. The app's own labels hold, split by '|': [1] the label's unique id, [2] the product id,
	/// [3] the lot, [4] the quantity, [5] the lot's expiration, [6] the unit of measure id; any other code is a product's UPC.
	/// </summary>
	public class BarcodeDecoder : Java.Lang.Object
	{
		public BarcodeDecoder(string data)
		{
			Data = data ?? string.Empty;
			// Defaults kept when the fields are missing or fail to parse: one unit and no
			// expiration.
			Qty = 1;
			Expiration = DateTime.MinValue;

			var parts = Data.Split('|');
			// Seven fields are needed because index 6 is read; parts[0] is never used. With fewer
			// fields the whole string is looked up as a UPC.
			if (parts.Length >= 7)
			{
				int productId;
				// An unparsable product id leaves 0, which is what Product.Find then receives.
				int.TryParse(parts[2], out productId);
				Product = Product.Find(productId, true);
				Lot = parts[3];

				double qty;
				if (double.TryParse(parts[4], NumberStyles.Any, CultureInfo.InvariantCulture, out qty))
					Qty = qty;

				DateTime expiration;
				if (DateTime.TryParse(parts[5], CultureInfo.InvariantCulture, DateTimeStyles.None, out expiration))
					Expiration = expiration;

				int uomId;
				int.TryParse(parts[6], out uomId);
				UoMId = uomId;
			}
			else
				Product = ActivityExtensionMethods.FindScannedProducts(null, Data, null).FirstOrDefault();
		}

		public string Data { get; private set; }

		public Product Product { get; private set; }

		public string Lot { get; private set; }

		public int UoMId { get; private set; }

		public double Qty { get; private set; }

		public DateTime Expiration { get; private set; }
	}
}
