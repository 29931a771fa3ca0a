/*
 * Records which companies each client may buy from, as a static list of client/company id pairs
 * that GetCompanyIds filters by client.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace DrameTia
{
	// a company a client may buy from
	public class ClientAvailableCompany
	{
		static List<ClientAvailableCompany> list = new List<ClientAvailableCompany>();

		public int ClientId { get; set; }
		public int CompanyId { get; set; }

		public static void Add(int clientId, int companyId, string extraFields)
		{
			// A repeated pair is added again, so GetCompanyIds can return a company id twice.
			list.Add(new ClientAvailableCompany { ClientId = clientId, CompanyId = companyId });
		}

		internal static List<int> GetCompanyIds(int clientId)
		{
			return list.Where(x => x.ClientId == clientId).Select(x => x.CompanyId).ToList();
		}
	}
}
