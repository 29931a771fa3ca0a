/*
 * Transaction kinds; All comes first, so it is the default zero value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DrameTia
{
	public enum TransactionType
	{
		All,
		SalesInvoice,
		CreditInvoice,
		ReturnInvoice,
		SalesOrder,
		CreditOrder,
		ReturnOrder,
		Quote
	}
}
