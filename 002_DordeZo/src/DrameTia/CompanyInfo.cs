/*
 * Holds the companies the data brings and the one selected, with the fields the printouts show.
 * The fax, the logo and the logo sizes come from the extra fields through DataAccess.GetSingleUDF,
 * and the sizes are read as numbers. GetMasterCompany picks the default company, or else the first
 * one.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

namespace DrameTia
{
	public class CompanyInfo
	{
		public static List<CompanyInfo> Companies = new List<CompanyInfo>();
		/// <summary>
		/// Clear sets it back to null.
		/// </summary>
		public static CompanyInfo SelectedCompany;

		public int CompanyId { get; set; }
		public string CompanyName { get; set; }
		public string CompanyAddress1 { get; set; }
		public string CompanyAddress2 { get; set; }
		public string CompanyPhone { get; set; }
		public string CompanyEmail { get; set; }
		public string CompanyLicenses { get; set; }
		public string Vendor { get; set; }
		public string DUNS { get; set; }
		public string Location { get; set; }
		public string CommId { get; set; }
		public string ExtraFields { get; set; }
		public bool IsDefault { get; set; }
		// read from the data file, not made on the device
		public bool FromFile { get; set; }

		public string CompanyFax
		{
			get { return DataAccess.GetSingleUDF("fax", ExtraFields); }
		}

		// the company's own logo for the printer, from its extra fields
		public string CompanyLogo
		{
			get { return DataAccess.GetSingleUDF("logo", ExtraFields); }
		}

		public int CompanyLogoWidth
		{
			get { return UdfNumber("logowidth"); }
		}

		public int CompanyLogoHeight
		{
			get { return UdfNumber("logoheight"); }
		}

		public int CompanyLogoSize
		{
			get { return UdfNumber("logosize"); }
		}

		int UdfNumber(string name)
		{
			int value;
			// A missing or non-numeric value gives 0, since a failed TryParse sets the out value
			// to 0.
			int.TryParse(DataAccess.GetSingleUDF(name, ExtraFields), out value);
			return value;
		}

		// the logo the app keeps, when it has one
		public string CompanyLogoPath
		{
			// Null when no logo file is stored.
			get { return File.Exists(Config.LogoStorePath) ? Config.LogoStorePath : null; }
		}

		// empties the list, ready for the given number of companies
		public static void Clear(int capacity)
		{
			// Replaces the list rather than emptying it, so anything still holding the old list
			// keeps the old companies; the capacity only sizes the new list's storage.
			Companies = new List<CompanyInfo>(capacity);
			SelectedCompany = null;
		}

		public static CompanyInfo CreateDefaultCompany()
		{
			// The new company is not added to Companies; it takes Config.VendorName as its name
			// and is marked default.
			return new CompanyInfo { CompanyName = Config.VendorName, CompanyAddress1 = string.Empty, CompanyAddress2 = string.Empty, CompanyPhone = string.Empty,
				CompanyEmail = string.Empty, ExtraFields = string.Empty, IsDefault = true };
		}

		public static CompanyInfo GetMasterCompany()
		{
			// Example: with A (not default) and B (default) it gives B; with no default it gives
			// A; with an empty list it gives null.
			return Companies.FirstOrDefault(x => x.IsDefault) ?? Companies.FirstOrDefault();
		}
	}
}
