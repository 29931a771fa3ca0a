using System;
using System.Linq;
using System.Collections.Generic;

namespace DrameTia
{
	// a client an offer given to some clients only is for
	public class ClientsOffer
	{
		public static List<ClientsOffer> List = new List<ClientsOffer>();

		public int OfferId { get; set; }
		public int ClientId { get; set; }

		public static void AddClientsOffer(ClientsOffer clientsOffer)
		{
			List.Add(clientsOffer);
		}
	}
}
