using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;

namespace DrameTia
{
	public class ClientDepartment : Java.Lang.Object
	{
		public static List<ClientDepartment> Departments = new List<ClientDepartment>();

		public string UniqueId { get; set; }
		public int ClientId { get; set; }
		public string Name { get; set; }
		public bool IsActive { get; set; }
		public string ExtraFields { get; set; }
		// changed on the device and not sent yet
		public bool Updated { get; set; }

		// read back at start with DataAccess.LoadClientDepartsFile
		public static string DepartmentsFile
		{
			get { return Path.Combine(Config.DataPath, "client_departments.cvs"); }
		}

		public static void Clear()
		{
			Departments.Clear();
		}

		public static List<ClientDepartment> GetDepartmentsForClient(Client client)
		{
			// Matches by ClientId only and returns a new sorted list, so changing the result
			// leaves Departments as it was.
			return Departments.Where(x => x.ClientId == client.ClientId).OrderBy(x => x.Name).ToList();
		}

		public static ClientDepartment AddDepartment(string name, Client client)
		{
			// The id is a GUID in "N" form (32 hex digits, no dashes), and Updated starts true
			// because the department exists only on the device.
			var dep = new ClientDepartment { UniqueId = Guid.NewGuid().ToString("N"), ClientId = client.ClientId, Name = name, IsActive = true, ExtraFields = string.Empty, Updated = true };
			Departments.Add(dep);
			Save();
			return dep;
		}

		// a line as the server sends it and as Serialize writes it: uniqueId, clientId, name, active, extra fields, updated
		public static ClientDepartment CreateDepartment(string dataLine)
		{
			var parts = dataLine.Split('\u0014');
			var dep = new ClientDepartment();
			dep.UniqueId = parts[0];
			// A line with fewer than four fields throws here or below.
			dep.ClientId = Convert.ToInt32(parts[1], CultureInfo.InvariantCulture);
			dep.Name = parts[2];
			dep.IsActive = parts[3] == "1";
			dep.ExtraFields = parts.Length > 4 ? parts[4] : string.Empty;
			dep.Updated = parts.Length > 5 && parts[5] == "1";
			return dep;
		}

		public string Serialize()
		{
			// A null ExtraFields is written as empty, keeping six fields on the line.
			return string.Join("\u0014", UniqueId, ClientId.ToString(CultureInfo.InvariantCulture), Name, IsActive ? "1" : "0", ExtraFields ?? string.Empty, Updated ? "1" : "0");
		}

		public static void Save()
		{
			lock (FileOperationsLocker.lockFilesObject)
			{
				// The whole file is rewritten from the list each time, nothing appended.
				File.WriteAllLines(DepartmentsFile, Departments.Select(x => x.Serialize()));
			}
		}
	}
}
