using System;
using System.Linq;
using System.Collections.Generic;

namespace DrameTia
{
	// a company a salesman may sell for
	public class SalesmanAvailableCompany
	{
		static List<SalesmanAvailableCompany> list = new List<SalesmanAvailableCompany>();

		public int SalesmanId { get; set; }
		public int CompanyId { get; set; }

		public static void Add(int salesmanId, int companyId, string extraFields)
		{
			list.Add(new SalesmanAvailableCompany { SalesmanId = salesmanId, CompanyId = companyId });
		}

		// the companies both the salesman and the client may use; no list for one of them means all
		public static List<CompanyInfo> GetCompanies(int salesmanId, int clientId)
		{
			var salesmanCompanies = list.Where(x => x.SalesmanId == salesmanId).Select(x => x.CompanyId).ToList();
			var clientCompanies = ClientAvailableCompany.GetCompanyIds(clientId);

			return CompanyInfo.Companies.Where(x => (salesmanCompanies.Count == 0 || salesmanCompanies.Contains(x.CompanyId))
				&& (clientCompanies.Count == 0 || clientCompanies.Contains(x.CompanyId))).ToList();
		}
	}
}
