/*
 * Lists the payment zips in Config.SentPaymentPath, newest first, and reads the InvoicePayment
 * rows of one zip into SentPayment objects. The date of a package comes from its file name when
 * the name is a number of ticks, and otherwise from the file's creation time. PackageContent
 * unzips to a temp file and reads it. The temp file is deleted whatever happens, and an error is
 * logged and returns whatever payments were read so far.
 */
using System;
using System.IO;
using System.Data;
using System.Linq;
using System.Globalization;
using System.Collections.Generic;

namespace DrameTia
{
	// a zip of payments that sending left in the sent payments folder
	public class SentPaymentPackage
	{
		public string PackagePath { get; set; }
		public DateTime CreatedDate { get; set; }

		public static List<SentPaymentPackage> Packages()
		{
			if (!Directory.Exists(Config.SentPaymentPath))
				return new List<SentPaymentPackage>();

			var result = new List<SentPaymentPackage>();
			foreach (var file in Directory.GetFiles(Config.SentPaymentPath, "*.zip"))
			{
				long ticks;
				// A name like 12345.zip gives new DateTime(12345); a name that isn't a number
				// falls back to the file system's creation time.
				var date = long.TryParse(Path.GetFileNameWithoutExtension(file), NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks) ? new DateTime(ticks) : File.GetCreationTime(file);
				result.Add(new SentPaymentPackage { PackagePath = file, CreatedDate = date });
			}
			return result.OrderByDescending(x => x.CreatedDate).ToList();
		}

		public IEnumerable<SentPayment> PackageContent()
		{
			var result = new List<SentPayment>();
			string xmlFile = Path.GetTempFileName();
			try
			{
				// The zip is unpacked into a single file, which is then read as XML.
				DataAccess.UnzipFile(PackagePath, xmlFile);
				var data = new DataSet();
				data.ReadXml(xmlFile);
				var table = data.Tables["InvoicePayment"];
				if (table == null)
					return result;

				foreach (DataRow row in table.Rows)
				{
					var payment = new SentPayment { PackagePath = PackagePath };
					payment.ClientId = Convert.ToInt32(row["ClientId"], CultureInfo.InvariantCulture);
					payment.Amount = Convert.ToDouble(row["Amount"], CultureInfo.InvariantCulture);
					payment.Date = new DateTime(Convert.ToInt64(row["DateCreatedLong"], CultureInfo.InvariantCulture));
					// These columns may be missing; then the field stays null, so packages without
					// them still read.
					payment.PaymentType = table.Columns.Contains("PaymentMethod") ? row["PaymentMethod"] as string : null;
					payment.OrderUniqueId = table.Columns.Contains("OrderUniqueId") ? row["OrderUniqueId"] as string : null;
					result.Add(payment);
				}
			}
			catch (Exception ex)
			{
				Logger.CreateLog(ex);
			}
			finally
			{
				if (File.Exists(xmlFile))
					File.Delete(xmlFile);
			}
			return result;
		}
	}
}
