/*
 * Holds the bank accounts in one static, shared list.
 */
using System;
using System.Collections.Generic;

namespace DrameTia
{
	public class BankAccount
	{
		public static List<BankAccount> List = new List<BankAccount>();
	}
}
