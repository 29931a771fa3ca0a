using System;
using System.Collections.Generic;

namespace DrameTia
{
	// a client a price break offer is for
	public class ClientOfferEx
	{
		public static List<ClientOfferEx> List = new List<ClientOfferEx>();

		public int OfferExId { get; set; }
		public int ClientId { get; set; }
		public string ExtraFields { get; set; }

		public static void Add(ClientOfferEx offer)
		{
			List.Add(offer);
		}
	}
}
