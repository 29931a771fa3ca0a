/*
 * Builds the printable totals section of an order document as a list of template strings, each
 * filled with a running vertical position. Unless the order uses allowances, it sums sale, credit
 * and return line amounts from the detail dictionaries and then emits rows in a fixed order: net
 * quantity, sales, credits, returns, subtotal, total due, copy label, order comments and payment
 * comments. The shared startY is passed by ref, so the caller continues placing content below the
 * last row added.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DrameTia
{
    class ValtenexPrinter : ZebraThreeInchesPrinter1
	{
		protected override IEnumerable<string> GetTotalsRowsInOneDoc(ref int startY, Client client, Dictionary<string, OrderLine> sales, Dictionary<string, OrderLine> credit, Dictionary<string, OrderLine> returns, InvoicePayment payment, Order order)
		{
            // Allowance orders are handed off entirely to the allowance variant, so none of the
            // logic below runs for them.
            if (Config.UseAllowanceForOrder(order, false))
                return GetTotalsRowsInOneDocAllowance(ref startY, client, sales, credit, returns, payment, order);
			
			List<string> totalsRows = new List<string>();

			double totalSales = 0;
			double totalCreidts = 0;
			double totalReturns = 0;

			double totalSalesQty = 0;
			double totalCreditsQty = 0;
			double totalReturnsQty = 0;

			double paymentsAmount = 0.0;

			if (payment != null)
			{
				// Only the split pieces belonging to this order's UniqueId are summed, so a
				// payment shared across several orders counts just this order's share.
				var split = DataAccess.SplitPayment(payment, null).Where(x => x.UniqueId == order.UniqueId);
				paymentsAmount = split.Sum(x => x.Amount);
			}

			double totalTaxable = 0;
			// The factor multiplies every line price; a client PRINTPRICE property of "N" sets it
			// to 0, making every amount and money total below come out as zero. The property key
			// is matched case-insensitively, but the value "N" is matched exactly.
			int factor = 1;
            if (order.Client.ExtraProperties != null)
            {
                var valuePrice = client.ExtraProperties.FirstOrDefault(x => x.Item1.ToUpperInvariant() == "PRINTPRICE");
                if (valuePrice != null)
                {
                    if (valuePrice.Item2 == "N")
                        factor = 0;
                }
            }

			foreach (string key in sales.Keys)
			{
				foreach (OrderDetail detail in sales[key].ParticipatingDetails)
				{
					double qty = detail.Qty;
					if (detail.Product.SoldByWeight)
					{
                        // For weighed products, a presale uses the ordered count times the unit
                        // weight (3 units of 2.5 gives 7.5), while a delivered order uses the
                        // recorded detail weight.
                        qty = order.AsPresale ? qty * detail.Product.Weight : detail.Weight;
					}

					totalSalesQty += qty;
                    double amount = detail.Price * factor * qty;
					// The amount is rounded to Config.Round places, then formatted and re-parsed
					// as currency in the current culture, which limits it to the culture's
					// currency precision. For example, 10.456 becomes 10.46 before it is added.
					amount = Double.Parse(Math.Round(amount, Config.Round).ToString("C"), System.Globalization.NumberStyles.Currency);
					totalSales += amount;

                    if (sales[key].Product.Taxable)
                        totalTaxable += amount;
				}
			}

			foreach (string key in credit.Keys)
			{
				foreach (OrderDetail detail in credit[key].ParticipatingDetails)
				{
					double qty = detail.Qty;
					if (detail.Product.SoldByWeight)
					{
                        qty = order.AsPresale ? qty * detail.Product.Weight : detail.Weight;
					}

					totalCreditsQty += qty;
                    double amount = detail.Price * factor * qty;
					amount = Double.Parse(Math.Round(amount, Config.Round).ToString("C"), System.Globalization.NumberStyles.Currency);
					// Credits and returns are stored as negative values, so the subtotal is a
					// plain sum; their taxable portion is subtracted from the taxable running
					// total.
					totalCreidts += amount * -1;

                    if (credit[key].Product.Taxable)
                        totalTaxable -= amount;
				}
			}

			foreach (string key in returns.Keys)
			{
				foreach (OrderDetail detail in returns[key].ParticipatingDetails)
				{
					double qty = detail.Qty;
					if (detail.Product.SoldByWeight)
					{
                        qty = order.AsPresale ? qty * detail.Product.Weight : detail.Weight;
					}

					totalReturnsQty += qty;
                    double amount = detail.Price * factor * qty;
					amount = Double.Parse(Math.Round(amount,  Config.Round).ToString("C"), System.Globalization.NumberStyles.Currency);
					totalReturns += amount * -1;

                    if (returns[key].Product.Taxable)
                        totalTaxable -= amount;
				}
			}

			Tuple<string, string> hideTotal = null;
			if (order.Client.ExtraProperties != null)
			{
				// The HIDETOTAL key is matched case-sensitively, and only the value "Y" suppresses
				// the money rows.
				hideTotal = order.Client.ExtraProperties.FirstOrDefault(x => x.Item1 == "HIDETOTAL");
			}

			var print = true;
			if (hideTotal != null)
			{
				print = (hideTotal.Item2 == "Y" ? false : true);
			}

            // The money rows print only when neither the global setting nor the client property
            // hides them.
            if (!Config.HideTotalOrder && print)
			{
				if (Config.PrintNetQty)
				{
                    string net = ((totalSalesQty - totalCreditsQty - totalReturnsQty).ToString());

					// Left-padding to 14 characters right-aligns the value. A string longer than
					// 14 would give a negative count, which makes the string constructor throw.
					net = new string(' ', 14 - net.Length) + net;

					totalsRows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderTotalsNetQty], startY, net));
					// Each totals row advances the position by a fixed 43 units.
					startY += 43;
				}

				// Sales print only when positive, while credits and returns print whenever they
				// are nonzero, which for these negative sums means when present.
				if (totalSales > 0)
				{
					var totalsSalesString = ToString(totalSales);
					totalsSalesString = new string(' ', 14 - totalsSalesString.Length) + totalsSalesString;
					totalsRows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderTotalsSales], startY, totalsSalesString));
					startY += 43;
				}

				if (totalCreidts != 0)
				{
					var totalCreditsString = ToString(totalCreidts);
					totalCreditsString = new string(' ', 14 - totalCreditsString.Length) + totalCreditsString;
					totalsRows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderTotalsCredits], startY, totalCreditsString));
					startY += 43;
				}

				if (totalReturns != 0)
				{
					var totalsReturnString = ToString(totalReturns);
					totalsReturnString = new string(' ', 14 - totalsReturnString.Length) + totalsReturnString;
					totalsRows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderTotalsReturns], startY, totalsReturnString));
					startY += 43;
				}

                // Example: sales 100, credits -20 and returns -5 give a subtotal of 75.
                string subTotalstr = ToString(Math.Round(totalSales + totalCreidts + totalReturns, Config.Round));
				subTotalstr = new string(' ', 14 - subTotalstr.Length) + subTotalstr;
                totalsRows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderTotalsNetAmount], startY, subTotalstr));
                startY += 43;
				
				double discountAmount = order.CalculateDiscount();

                double tax = order.CalculateTax();
                // Discount and tax come from the order's own calculations rather than from the
                // line sums above. Continuing the example, 75 - 5 discount + 6 tax = 76 due.
                double calculatedTotalAmount = totalSales + totalCreidts + totalReturns - discountAmount + tax;

				var totalDueAmount = ToString(Math.Round(calculatedTotalAmount, Config.Round));
				totalDueAmount = totalDueAmount = new string(' ', 14 - totalDueAmount.Length) + totalDueAmount;
                totalsRows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderTotalsTotalDue], startY, totalDueAmount));
                startY += 43;
			}

			if (Config.PrintCopy)
			{
				var label = GetOrderPreorderLabel(order);
				totalsRows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[OrderPreorderLabel], startY, label));
				startY += 43;
			}				
		
			if (!string.IsNullOrEmpty(order.Comments) && !Config.HideInvoiceComment)
			{
				// A one-line gap separates the comments from the totals; the first comment line
				// uses OrderComment and each later line uses OrderComment2.
				startY += font18Separation;
				var comments = GetOrderSplitComment(order.Comments);
				for (int i = 0; i < comments.Count; i++)
				{
					var template = linesTemplates[OrderComment];
					if (i > 0)
						template = linesTemplates[OrderComment2];
					totalsRows.Add(string.Format(CultureInfo.InvariantCulture, template, startY, comments[i]));
					startY += font18Separation;
				}
			}

			if (payment != null)
			{
                List<string> payComments = payment.GetPaymentComment();
                for (int i = 0; i < payComments.Count; i++)
                {
                    // Only the first wrapped line of the first payment comment uses
                    // PaymentComment; every other line uses PaymentComment1.
                    string template = i == 0 ? PaymentComment : PaymentComment1;
                    var payCommentsList = GetOrderPaymentSplitComment(payComments[i]).ToList();
                    for (int x = 0; x < payCommentsList.Count; x++)
                    {
                        if (i == 0 && x > 0)
                            template = PaymentComment1;
                        totalsRows.Add(string.Format(CultureInfo.InvariantCulture, linesTemplates[template], startY, payCommentsList[x]));
                        startY += font18Separation;
                    }
                }
			}
			return totalsRows;
		}
	}
}
