/*
 * Keeps the salesmen in two static lists: FullList has every one added and List only those active
 * when added. AddSalesman first drops any earlier entry with the same Id from both, so adding a
 * salesman again updates him rather than duplicating him, and one who turned inactive leaves List.
 * Clear empties both and forgets CurrentSalesman.
 */
using System;
using System.Collections.Generic;

namespace DrameTia
{
	public class Salesman : Java.Lang.Object
	{
		// the active salesmen, and all of them
		public static List<Salesman> List = new List<Salesman>();
		public static List<Salesman> FullList = new List<Salesman>();
		/// <summary>
		/// AddSalesman doesn't touch this, so it keeps the object it was set to even after a newer
		/// one with the same Id is added.
		/// </summary>
		public static Salesman CurrentSalesman;

		public int Id { get; set; }
		public string Name { get; set; }
		public string OriginalId { get; set; }
		public string RouteNumber { get; set; }
		public string Email { get; set; }
		public string Phone { get; set; }
		public string Loginname { get; set; }
		public string Password { get; set; }
		public bool CreatedLocally { get; set; }
		public bool IsActive { get; set; }
		public int InventorySiteId { get; set; }
		public int BranchId { get; set; }
		public string ExtraProperties { get; set; }
		public SalesmanRole Roles { get; set; }

		// the invoice numbering the salesman is given
		public string PresalePrefix { get; set; }
		public string PrintedPrefix { get; set; }
		public string SequencePrefix { get; set; }
		public DateTime? SequenceExpirationDate { get; set; }
		public int SequenceFrom { get; set; }
		public int SequenceTo { get; set; }
		public string SequenceCAI { get; set; }

		public static void AddSalesman(Salesman salesman)
		{
			// Removing from both lists before adding keeps one entry per Id even when IsActive has
			// changed.
			FullList.RemoveAll(x => x.Id == salesman.Id);
			List.RemoveAll(x => x.Id == salesman.Id);
			FullList.Add(salesman);
			if (salesman.IsActive)
				List.Add(salesman);
		}

		public static void Clear()
		{
			List.Clear();
			FullList.Clear();
			CurrentSalesman = null;
		}
	}
}
