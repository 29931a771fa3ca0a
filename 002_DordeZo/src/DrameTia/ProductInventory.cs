/*
 * Keeps what the truck carries of each product, split by lot, in one static map keyed by product
 * id. GetInventoryForProduct hands out the shared entry for a product and GetLot the shared line
 * for a lot, creating and registering each when missing, so callers never get null. ClearAll
 * empties the map.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace DrameTia
{
	// what the truck carries of a product, a line per lot
	public class ProductInventory : Java.Lang.Object
	{
		public static Dictionary<int, ProductInventory> CurrentInventories = new Dictionary<int, ProductInventory>();

		public int ProductId { get; set; }
		public List<TruckInventory> TruckInventories { get; set; }
		// changed on the device since the inventory came from the server
		public bool InventoryChanged { get; set; }

		public ProductInventory()
		{
			TruckInventories = new List<TruckInventory>();
		}

		public static ProductInventory GetInventoryForProduct(int productId)
		{
			ProductInventory inventory;
			// A miss adds an empty inventory to the map, so later calls for the same id return
			// this same object.
			if (!CurrentInventories.TryGetValue(productId, out inventory))
			{
				inventory = new ProductInventory { ProductId = productId };
				CurrentInventories.Add(productId, inventory);
			}
			return inventory;
		}

		public TruckInventory GetLot(string lot, DateTime expiration)
		{
			lot = lot ?? string.Empty;
			// Only the lot is compared; when the lot already exists, the expiration passed in is
			// ignored.
			var inv = TruckInventories.FirstOrDefault(x => x.Lot == lot);
			if (inv == null)
			{
				inv = new TruckInventory { Lot = lot, Expiration = expiration };
				TruckInventories.Add(inv);
			}
			return inv;
		}

		public static void ClearAll()
		{
			CurrentInventories.Clear();
		}
	}
}
