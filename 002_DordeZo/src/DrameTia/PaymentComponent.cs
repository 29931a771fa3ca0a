/*
 * One part of a payment: amount, method, reference, comments, extra fields, bank account and
 * posted date. The copy constructor copies all seven properties; since they are values and
 * strings, changing the copy leaves the original as it was.
 */
using System;

namespace DrameTia
{
	// one way a payment was made: cash, a check with its number, ...
	public class PaymentComponent
	{
		public double Amount { get; set; }
		public string PaymentMethod { get; set; }
		public string Ref { get; set; }
		public string Comments { get; set; }
		public string ExtraFields { get; set; }
		public int BankAccountId { get; set; }
		public DateTime PostedDate { get; set; }

		public PaymentComponent()
		{
		}

		public PaymentComponent(PaymentComponent other)
		{
			Amount = other.Amount;
			PaymentMethod = other.PaymentMethod;
			Ref = other.Ref;
			Comments = other.Comments;
			ExtraFields = other.ExtraFields;
			BankAccountId = other.BankAccountId;
			PostedDate = other.PostedDate;
		}
	}
}
