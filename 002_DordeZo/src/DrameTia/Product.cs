using System;
using System.Linq;
using System.Collections.Generic;

namespace DrameTia
{
	public class Product
	{
		public static List<Product> Products = new List<Product>();

		public int ProductId { get; set; }
		public string Name { get; set; }
		public string Code { get; set; }
		public string Upc { get; set; }
		public int CategoryId { get; set; }
		public int DiscountCategoryId { get; set; }
		public ProductType ProductType { get; set; }
		public string Package { get; set; }
		public string UoMFamily { get; set; }
		public bool Taxable { get; set; }

		public double PriceLevel0 { get; set; }
		public double Cost { get; set; }
		public double LowestAcceptablePrice { get; set; }

		public float Weight { get; set; }
		public bool SoldByWeight { get; set; }
		public bool InventoryByWeight { get; set; }
		public bool UseLot { get; set; }
		public bool UseLotAsReference { get; set; }
		public bool IsRelatedProduct { get; set; }

		// what the warehouse has and has coming, for presales
		public float CurrentWarehouseInventory { get; set; }
		public float OnPO { get; set; }

		// the lots last used with the product, the newest first
		public string[] Lots { get; set; }

		public List<Tuple<string, string>> ExtraProperties { get; private set; }
		public List<Tuple<string, string>> NonVisibleExtraFields { get; private set; }

		string extraPropertiesAsString;
		string nonVisibleExtraFieldsAsString;

		public Product()
		{
			ExtraProperties = new List<Tuple<string, string>>();
			NonVisibleExtraFields = new List<Tuple<string, string>>();
			Lots = new string[0];
			Upc = string.Empty;
			Code = string.Empty;
		}

		public string ExtraPropertiesAsString
		{
			get { return extraPropertiesAsString; }
			set
			{
				extraPropertiesAsString = value;
				ExtraProperties = DataAccess.ExplodeExtraProperties(value).Select(x => new Tuple<string, string>(x.Key, x.Value)).ToList();
			}
		}

		public string NonVisibleExtraFieldsAsString
		{
			get { return nonVisibleExtraFieldsAsString; }
			set
			{
				nonVisibleExtraFieldsAsString = value;
				NonVisibleExtraFields = DataAccess.ExplodeExtraProperties(value).Select(x => new Tuple<string, string>(x.Key, x.Value)).ToList();
			}
		}

		// the units in a case, from the package
		public int CaseCount
		{
			get
			{
				int count;
				int.TryParse(Package, out count);
				return count;
			}
		}

		public List<UnitOfMeasure> UnitOfMeasures
		{
			get
			{
				if (string.IsNullOrEmpty(UoMFamily))
					return new List<UnitOfMeasure>();
				return UnitOfMeasure.List.Where(x => x.FamilyId == UoMFamily).ToList();
			}
		}

		public static Product Find(int productId, bool includeAll = false)
		{
			var product = Products.FirstOrDefault(x => x.ProductId == productId);
			// the products out of every category (discounts, related items) only when asked for
			if (product != null && !includeAll && product.CategoryId == 0)
				return null;
			return product;
		}

		public static void Clear()
		{
			Products.Clear();
		}

		public bool MatchInName(string text)
		{
			if (string.IsNullOrEmpty(text))
				return true;
			string lower = text.ToLowerInvariant();
			return (Name ?? string.Empty).ToLowerInvariant().Contains(lower) || (Code ?? string.Empty).ToLowerInvariant().Contains(lower) || (Upc ?? string.Empty).Contains(text);
		}

		// every word of the search is in the name, the code or the upc
		public bool MatchInName(List<string> words)
		{
			return words.All(MatchInName);
		}

		public string GetPartNumberForCustomer(Client client)
		{
			var price = ProductPrice.Pricelist.FirstOrDefault(x => x.ClientId == client.ClientId && x.ProductId == ProductId && !string.IsNullOrEmpty(x.PartNumber));
			return price != null ? price.PartNumber : string.Empty;
		}

		public bool LotIsMandatory(bool asPresale, bool damaged)
		{
			return UseLot && Config.LotIsMandatory && !asPresale && !damaged;
		}

		public void AddLot(string lot)
		{
			Lots = new[] { lot }.Concat(Lots.Where(x => x != lot)).ToArray();
		}

		static string LotsFile
		{
			get { return System.IO.Path.Combine(Config.DataPath, "product_lots.cvs"); }
		}

		// Keeps the products' lots, a row each: product id and its lots.
		public static void SaveLots()
		{
			lock (FileOperationsLocker.lockFilesObject)
			{
				System.IO.File.WriteAllLines(LotsFile, Products.Where(x => x.Lots.Length > 0)
					.Select(x => x.ProductId.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\u0014" + string.Join("\u0014", x.Lots)));
			}
		}

		#region prices

		// the price a client pays: its own price, else its price level's, else the list price (the list price alone with noPricing)
		public static double GetPriceForProduct(Product product, Client client, bool isCredit = false, bool damaged = false, bool noPricing = false)
		{
			if (client != null && !noPricing)
			{
				var own = ProductPrice.Pricelist.FirstOrDefault(x => x.ProductId == product.ProductId && x.ClientId == client.ClientId && !x.IsBasedOnPriceLevel);
				if (own != null)
					return own.Price;

				if (client.PriceLevel != 0)
				{
					var level = ProductPrice.Pricelist.FirstOrDefault(x => x.ProductId == product.ProductId && x.IsBasedOnPriceLevel && x.PriceLevelId == client.PriceLevel);
					if (level != null)
						return level.Price;
				}
			}
			return product.PriceLevel0;
		}

		// the price in the order: a special price from an offer for the client wins over the client's price,
		// unless customPrices asks for the client's own prices alone
		public static double GetPriceForProduct(Product product, Order order, bool isCredit = false, bool damaged = false, bool asPresale = false, bool hasExc = false, bool customPrices = false)
		{
			double offerPrice;
			if (!isCredit && !customPrices && Offer.ProductHasSpecialPriceForClient(product, order.Client, out offerPrice))
				return offerPrice;
			return GetPriceForProduct(product, order.Client, isCredit, damaged);
		}

		// the price of the unit of measure given; tells whether it came from an offer
		public static double GetPriceForProduct(Product product, Order order, out bool fromOffer, bool isCredit, bool damaged, UnitOfMeasure uom)
		{
			double price = 0;
			fromOffer = !isCredit && Offer.ProductHasSpecialPriceForClient(product, order.Client, out price, uom);
			if (fromOffer)
				return price;
			return GetPriceForProduct(product, order.Client, isCredit, damaged) * (uom != null ? uom.Conversion : 1);
		}

		#endregion

		#region lists

		public static List<Product> GetProductVisibleToClient(Client client)
		{
			if (client.CategoryId != 0)
				return ClientCategoryProducts.Find(client.CategoryId).Products;
			return Products.Where(x => x.CategoryId != 0).ToList();
		}

		public static List<Product> GetProductListForOrder(Order order, bool asCredit, int categoryId)
		{
			var list = GetProductVisibleToClient(order.Client).Where(x => x.CategoryId != 0);
			if (categoryId > 0)
				list = list.Where(x => x.CategoryId == categoryId);
			if (!asCredit && Config.TrackInventory && !Config.CanGoBelow0 && !order.AsPresale)
				list = list.Where(x => x.ProductType != ProductType.Inventory || x.GetInventory(false) > 0);
			return list.OrderBy(x => x.Name).ToList();
		}

		// the products the client has reached its build-to quantity of in the order (less its credits)
		public static List<int> GetBlockedProducts(Client client, Order order, Order credit = null)
		{
			var blocked = new List<int>();
			foreach (var build in BuildToQty.List.Where(x => x.ClientId == client.ClientId))
			{
				float qty = order.Details.Where(x => x.Product.ProductId == build.ProductId).Sum(x => x.IsCredit ? -x.Qty : x.Qty);
				if (credit != null)
					qty -= credit.Details.Where(x => x.Product.ProductId == build.ProductId).Sum(x => x.Qty);
				if (qty >= build.Qty)
					blocked.Add(build.ProductId);
			}
			return blocked;
		}

		#endregion

		#region kits

		// a kit names its items in its extra fields, one "kititem" each
		IEnumerable<int> KitItems
		{
			get { return ExtraProperties.Where(x => x.Item1.ToLowerInvariant() == "kititem").Select(x => Convert.ToInt32(x.Item2)); }
		}

		static IEnumerable<OrderDetail> SoldKits(Order order, int orderDetailIsToEdit)
		{
			return order.Details.Where(x => !x.IsCredit && x.OrderDetailId != orderDetailIsToEdit && x.Product.KitItems.Any());
		}

		// the items of the kits sold in the order
		public static List<Product> GetProductsKit(Order order, int orderDetailIsToEdit = 0)
		{
			return SoldKits(order, orderDetailIsToEdit).SelectMany(x => x.Product.KitItems).Distinct().Select(x => Find(x, true)).Where(x => x != null).ToList();
		}

		// the kit of the order this product is an item of
		public Product GetProductFromKit(Order order)
		{
			var kit = SoldKits(order, 0).FirstOrDefault(x => x.Product.KitItems.Contains(ProductId));
			return kit != null ? kit.Product : this;
		}

		// a credit of the item can't go past the kits sold with it
		public bool AllowChangeProductKitQty(Order order, float qty)
		{
			float kits = SoldKits(order, 0).Where(x => x.Product.KitItems.Contains(ProductId)).Sum(x => x.Qty);
			return qty <= kits;
		}

		#endregion

		#region inventory

		public ProductInventory ProductInv
		{
			get { return ProductInventory.GetInventoryForProduct(ProductId); }
		}

		public float CurrentInventory
		{
			get { return ProductInv.TruckInventories.Sum(x => x.CurrentQty); }
		}

		public float OnHand
		{
			get { return CurrentWarehouseInventory; }
		}

		public float BeginigInventory
		{
			get { return ProductInv.TruckInventories.Sum(x => x.BeginingInventory); }
		}

		public float RequestedLoadInventory
		{
			get { return ProductInv.TruckInventories.Sum(x => x.RequestedLoad); }
		}

		public float LoadedInventory
		{
			get { return ProductInv.TruckInventories.Sum(x => x.Loaded); }
		}

		public float TransferredOnInventory
		{
			get { return ProductInv.TruckInventories.Sum(x => x.TransferredOn); }
		}

		public float TransferredOffInventory
		{
			get { return ProductInv.TruckInventories.Sum(x => x.TransferredOff); }
		}

		public float UnloadedInventory
		{
			get { return ProductInv.TruckInventories.Sum(x => x.Unloaded); }
		}

		static float ToBase(float qty, UnitOfMeasure uom)
		{
			return uom != null ? qty * uom.Conversion : qty;
		}

		// in the truck, or for a presale in the warehouse less what the open presales already took
		public float GetInventory(bool asPresale, bool discountPresales = false)
		{
			if (!asPresale)
				return CurrentInventory;
			if (!discountPresales)
				return CurrentWarehouseInventory;
			float ordered = Order.Orders.Where(x => x.AsPresale && !x.Voided).SelectMany(x => x.Details)
				.Where(x => x.Product.ProductId == ProductId && !x.IsCredit).Sum(x => ToBase(x.Qty, x.UnitOfMeasure));
			return CurrentWarehouseInventory - ordered;
		}

		public float GetInventory(bool asPresale, string lot, bool discountPresales)
		{
			if (asPresale || string.IsNullOrEmpty(lot))
				return GetInventory(asPresale, discountPresales);
			return GetInventory(lot);
		}

		public float GetInventory(string lot)
		{
			return ProductInv.TruckInventories.Where(x => x.Lot == (lot ?? string.Empty)).Sum(x => x.CurrentQty);
		}

		// factor 1 puts the quantity in the truck, -1 takes it out; the truck's inventory file follows at the order's save
		public void UpdateInventory(float qty, UnitOfMeasure uom = null, int factor = -1)
		{
			UpdateInventory(qty, uom, string.Empty, DateTime.MinValue, factor);
		}

		public void UpdateInventory(float qty, UnitOfMeasure uom, string lot, DateTime expiration, int factor)
		{
			ProductInv.GetLot(lot, expiration).CurrentQty += ToBase(qty, uom) * factor;
			ProductInv.InventoryChanged = true;
			DataAccessEx.InventoryToSave = true;
		}

		public void UpdateWarehouseInventory(float qty, UnitOfMeasure uom = null, int factor = -1)
		{
			CurrentWarehouseInventory += ToBase(qty, uom) * factor;
		}

		// the loaded and transferred amounts of the day; the truck's quantity moves with UpdateInventory
		public void AddLoadedInventory(float qty, UnitOfMeasure uom, string lot = "", DateTime expiration = default(DateTime))
		{
			var inv = ProductInv.GetLot(lot, expiration);
			inv.Loaded += ToBase(qty, uom);
			ProductInv.InventoryChanged = true;
		}

		public void AddTransferredInventory(float qty, UnitOfMeasure uom, string lot, DateTime expiration, int factor)
		{
			var inv = ProductInv.GetLot(lot, expiration);
			if (factor > 0)
				inv.TransferredOn += ToBase(qty, uom);
			else
				inv.TransferredOff += ToBase(qty, uom);
			ProductInv.InventoryChanged = true;
		}

		public void SetCurrentInventory(float qty, string lot, DateTime expiration)
		{
			ProductInv.GetLot(lot, expiration).CurrentQty = qty;
			ProductInv.InventoryChanged = true;
		}

		public void SetOnCreditDump(float qty, string lot, DateTime expiration)
		{
			ProductInv.GetLot(lot, expiration).OnCreditDump = qty;
		}

		public void SetOnCreditReturn(float qty, string lot, DateTime expiration)
		{
			ProductInv.GetLot(lot, expiration).OnCreditReturn = qty;
		}

		public void SetUnloadInventory(float qty, string lot, DateTime expiration)
		{
			ProductInv.GetLot(lot, expiration).Unloaded = qty;
		}

		// Counts again from the orders what each lot sold and took back; with recalculate the
		// truck's quantity follows: beginning + loaded + transfers - sales + good returns - unloaded - damaged,
		// unless the ending inventory was counted: then the count is the truck's quantity.
		public static void AdjustValuesFromOrder(bool recalculate)
		{
			foreach (var inventory in ProductInventory.CurrentInventories.Values)
				foreach (var lot in inventory.TruckInventories)
				{
					lot.OnSales = 0;
					lot.OnCreditReturn = 0;
					lot.OnCreditDump = 0;
					lot.OnReships = 0;
				}

			foreach (var order in Order.Orders.Where(x => !x.AsPresale && !x.Voided && (x.OrderType == OrderType.Order || x.OrderType == OrderType.Credit || x.OrderType == OrderType.Return)))
			{
				foreach (var detail in order.Details.Where(x => x.Product != null))
				{
					var lot = detail.Product.ProductInv.GetLot(detail.Lot, detail.LotExpiration);
					float qty = ToBase(detail.Qty, detail.UnitOfMeasure);
					if (!detail.IsCredit)
						lot.OnSales += qty;
					else if (detail.Damaged)
						lot.OnCreditDump += qty;
					else
						lot.OnCreditReturn += qty;
				}
			}

			if (!recalculate || Config.EndingInventoryCounted)
				return;

			foreach (var inventory in ProductInventory.CurrentInventories.Values)
				foreach (var lot in inventory.TruckInventories)
					lot.CurrentQty = lot.BeginingInventory + lot.Loaded + lot.TransferredOn - lot.TransferredOff - lot.OnSales + lot.OnCreditReturn - lot.Unloaded - lot.DamagedInTruck;
		}

		#endregion
	}
}
