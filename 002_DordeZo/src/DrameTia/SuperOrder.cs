/*
 * Routes each call to Sales, the optional Credit, or both: Client and the flags read Sales alone,
 * so Sales must be set; FindDetail tries Sales first; RecalculateDiscounts runs both and reports a
 * change from either; Save writes Sales then Credit.
 */
using System;
using System.Linq;

namespace DrameTia
{
	// the sale and the credit the full template takes together: sold items go to the sale, returns and dumps to the credit
	public class SuperOrder
	{
		public Order Sales { get; set; }
		public Order Credit { get; set; }

		public Client Client
		{
			get { return Sales.Client; }
		}

		public bool AsPresale
		{
			get { return Sales.AsPresale; }
		}

		public bool IsDelivery
		{
			get { return Sales.IsDelivery; }
		}

		public bool IsProjection
		{
			get { return Sales.IsProjection; }
		}

		public bool Locked()
		{
			return Sales.Locked() || (Credit != null && Credit.Locked());
		}

		Order OrderFor(OrderDetail detail)
		{
			// A detail goes to Credit if Credit already holds it or, failing that, if it has no
			// order and is IsCredit or its order is Credit; otherwise, and whenever Credit is
			// null, it goes to Sales.
			if (Credit != null && (Credit.Details.Contains(detail) || (detail.Order == null ? detail.IsCredit : detail.Order == Credit)))
				return Credit;
			return Sales;
		}

		public void AddDetail(OrderDetail detail)
		{
			OrderFor(detail).AddDetail(detail);
		}

		public void DeleteDetail(OrderDetail detail)
		{
			if (detail != null)
				OrderFor(detail).DeleteDetail(detail);
		}

		public OrderDetail FindDetail(int orderDetailId)
		{
			return Sales.FindDetail(orderDetailId) ?? (Credit != null ? Credit.FindDetail(orderDetailId) : null);
		}

		public void UpdateInventory(OrderDetail detail, int factor)
		{
			OrderFor(detail).UpdateInventory(detail, factor);
		}

		public bool RecalculateDiscounts()
		{
			bool changed = Sales.RecalculateDiscounts();
			if (Credit != null)
				changed |= Credit.RecalculateDiscounts();
			return changed;
		}

		public void Save()
		{
			Sales.Save();
			if (Credit != null)
				Credit.Save();
		}
	}
}
