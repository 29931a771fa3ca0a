// Stand-in for the company's server (the "Communicator" the DordeZo app syncs with): listens on 127.0.0.1,
// takes HELO and the auth string, answers the commands the app sends and keeps what it sends.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Communicator
{
	public class CommunicatorServer : IDisposable
	{
		public const string Version = "37.0.0.0";
		const string InvalidAuth = "invalid auth info";
		const string GotIt = "got it";

		readonly TcpListener listener;
		Thread thread;

		// port 0 takes a free one (see Port)
		public CommunicatorServer(string dataFolder, int port)
		{
			Company = new Company(dataFolder);
			listener = new TcpListener(IPAddress.Loopback, port);
		}

		public Company Company { get; private set; }

		public int Port
		{
			get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
		}

		public void Start()
		{
			listener.Start();
			thread = new Thread(Accept) { IsBackground = true };
			thread.Start();
		}

		public void Stop()
		{
			listener.Stop();
		}

		public void Dispose()
		{
			Stop();
		}

		void Accept()
		{
			while (true)
			{
				TcpClient client;
				try
				{
					client = listener.AcceptTcpClient();
				}
				catch (SocketException)
				{
					return;
				}
				catch (ObjectDisposedException)
				{
					return;
				}
				catch (InvalidOperationException)
				{
					// stopped before the thread got here
					return;
				}
				new Thread(() => Serve(client)) { IsBackground = true }.Start();
			}
		}

		void Serve(TcpClient client)
		{
			using (client)
			{
				try
				{
					var frames = new Frames(client.GetStream());
					int salesmanId = 0;
					bool authorized = false;
					string command;
					while ((command = frames.ReadString()) != null)
					{
						if (command.Equals("Goodbye", StringComparison.OrdinalIgnoreCase))
						{
							frames.Write("Goodbye");
							return;
						}
						if (command == "HELO")
						{
							string auth = frames.ReadString();
							authorized = Company.CheckAuth(auth, out salesmanId);
							if (!authorized)
							{
								// the operator registers a new device in devices.txt from these
								Company.Keep("refused", 0, auth);
								frames.Write(InvalidAuth);
							}
							continue;
						}
						if (Public(command, frames))
							continue;
						if (authorized)
							Answer(command, salesmanId, frames);
						else
							frames.Write(InvalidAuth);
					}
				}
				catch (IOException)
				{
				}
			}
		}

		// what an app may ask before HELO
		bool Public(string command, Frames frames)
		{
			switch (command)
			{
				case "CommunicatorVersionCommand":
					frames.Write(Version);
					return true;
				case "ConfigSettings":
					frames.ReadString();
					frames.Write(Company.ReadText("settings.txt"));
					return true;
				case "RequestHelpCommand":
					Company.Keep("help", 0, frames.ReadString());
					return true;
				case "SendLogFile":
					Company.Keep("logconfig", 0, frames.ReadString());
					Company.Keep("log", 0, frames.Read());
					return true;
			}
			return false;
		}

		void Answer(string command, int salesmanId, Frames frames)
		{
			switch (command)
			{
				case "SalesmanSettingsCommand":
					frames.Write(Company.ReadText(Path.Combine("salesman_settings", frames.ReadString() + ".txt")));
					break;
				case "CompanyLogoCommand":
					var logo = Company.ReadFile("logo.png");
					if (logo.Length > 0)
					{
						frames.Write("logo");
						frames.Write(logo);
					}
					else
						frames.Write("nologo");
					break;
				case "SyncAuthInfoCommand":
					frames.Write("ok");
					break;
				case "GetTrucksCommand":
					frames.Write(string.Concat(Company.ReadTable("TRUCKS").Select(x => string.Join(Company.DataLineSplitter.ToString(), x) + "\n")));
					break;
				case "GetTopicCommand":
					frames.Write(Company.ReadText("topic.txt").Trim());
					break;
				case "InvoiceSignatureCommand":
					frames.Write(Company.ReadFile(Path.Combine("signatures", frames.ReadString() + ".png")));
					break;
				case "SaveRouteCommand":
					Company.SaveRoute(frames.Read());
					frames.Write(GotIt);
					break;
				case "GetRouteForDriverShipDateCommand":
					var route = frames.ReadString().Split('|');
					frames.Write(Company.Route(Convert.ToInt32(route[0], CultureInfo.InvariantCulture), Convert.ToInt64(route[1], CultureInfo.InvariantCulture)));
					break;
				case "GetClientsInRouteCommand":
					frames.Write(string.Join("\n", Company.ClientsInRoutes(Convert.ToInt64(frames.ReadString(), CultureInfo.InvariantCulture))));
					break;
				case "GetOrdersToRouteCommand":
					frames.Write(string.Join("\n", Company.OrdersToRoute()));
					break;
				case "CheckOrderChangesCommand":
					frames.Write(string.Join(",", Company.ChangedOrders(frames.ReadString())));
					break;
				case "GetSalesmenListCommand":
					frames.Write(Company.SalesmenList());
					break;
				case "DownloadDataCommand":
					frames.Write(Company.Download(salesmanId, Company.Tables));
					break;
				case "DownloadClientsCommand":
					frames.Write(Company.Download(salesmanId, new[] { "CLIENTS" }));
					break;
				case "DownloadProductsCommand":
					frames.Write(Company.Download(salesmanId, new[] { "PRODUCTS", "INVENTORY" }));
					break;
				case "GetLoadOrdersCommand":
					frames.ReadString();
					frames.Write(Company.LoadOrders(salesmanId));
					break;
				case "RouteInformation":
				case "GetDeliveriesInSalesmanSiteCommand":
					frames.ReadString();
					frames.Write(Company.ReadFile(Path.Combine("deliveries", salesmanId.ToString(CultureInfo.InvariantCulture) + ".txt")));
					break;
				case "AcceptLoadOrderCommand":
				case "AcceptLoadOrderListCommand":
					string ids = frames.ReadString();
					frames.Write(GotIt);
					Company.Keep("acceptedloads", salesmanId, ids + "\n" + frames.ReadString());
					break;
				case "InvoiceDetailsCommand":
					var keys = frames.ReadString().Split('|');
					frames.Write(string.Concat(Company.ReadTable("INVOICEDETAILS").Where(x => x[1] == keys[0])
						.Select(x => string.Join(Company.DataLineSplitter.ToString(), x[1], x.Length > 7 ? x[7] : string.Empty, x[4], x[2], x[3], x.Length > 8 ? x[8] : string.Empty) + "\n")));
					break;
				case "OnPOInventoryCommand":
					frames.Write(Company.Download(salesmanId, new[] { "INVENTORY" }));
					break;
				case "ProductImages":
					frames.Write(Company.ProductImages());
					break;
				case "BackgroundDataSyncAvailableSessionsCommand":
					string backups = Path.Combine(Company.Folder, "backups");
					frames.Write(Directory.Exists(backups) ? string.Join("|", Directory.GetFiles(backups).Select(Path.GetFileName)) : string.Empty);
					break;
				case "BackgroundDataSyncSendFileCommand":
					string name = frames.ReadString();
					var backup = Directory.Exists(Path.Combine(Company.Folder, "backups"))
						? Directory.GetFiles(Path.Combine(Company.Folder, "backups")).FirstOrDefault(x => Path.GetFileName(x).StartsWith(name + "=", StringComparison.Ordinal))
						: null;
					frames.Write(backup != null ? File.ReadAllBytes(backup) : new byte[0]);
					break;
				case "BackgroundDataSyncBackupCommand":
					// the app names it device=salesman=id=time, as the sessions above list it
					string session = Path.GetFileName(frames.ReadString());
					Directory.CreateDirectory(Path.Combine(Company.Folder, "backups"));
					File.WriteAllBytes(Path.Combine(Company.Folder, "backups", session), frames.Read());
					frames.Write(GotIt);
					break;
				case "GetDeepLinkCommand":
					// the self service invitation: the app waits for "done" once it is kept
					Company.Keep("deeplink", salesmanId, frames.ReadString());
					frames.Write("done");
					break;
				case "GetExcelFileCommand":
					frames.ReadString();
					frames.Write(Company.ReadFile(Company.Keep("excel", salesmanId, frames.Read())));
					break;

				// reports: the salesman's orders between two dates, or what the server received from him, one line each
				case "DailySalesReportCommand":
				case "SalesReportCommand":
				case "SalesReportWithDetailsCommand":
				case "QtyProdSalesReportCommand":
				case "SalesByProdCatReportCommand":
				case "CommissionReportCommand":
				case "SalesmenCommReportCommand":
				case "SalesmanCommByCustReportCommand":
					frames.Write(Company.SalesReport(salesmanId, frames.ReadString()));
					break;
				case "TransmissionReportCommand":
					frames.ReadString();
					frames.Write(Company.Report("orders", salesmanId));
					break;
				case "ReceivedPaymentsReportCommand":
					frames.ReadString();
					frames.Write(Company.Report("payments", salesmanId));
					break;
				case "LoadOrderReportCommand":
					frames.ReadString();
					frames.Write(Company.Report("loadorders", salesmanId));
					break;

				// what the app sends without waiting for an answer
				case "InvoicesAR":
					var payments = frames.Read();
					Company.Keep("payments", salesmanId, payments);
					Company.ApplyPayments(payments);
					break;
				case "ReceiveTransferCommand":
					Company.Keep("transfers", salesmanId, frames.Read());
					break;
				case "GetTransferForDSDCommand":
					frames.ReadString();
					Company.Keep("transfers", salesmanId, frames.Read());
					break;
				case "CloseShipmentCommand":
					Company.Keep("shipments", salesmanId, frames.ReadString());
					break;
				case "SeqNotificationCommand":
					Company.Keep("seqnotifications", salesmanId, frames.ReadString());
					break;
				case "SalesmanDeviceCommand":
					Company.Keep("devices", salesmanId, frames.ReadString());
					break;

				// files the app sends and waits for "got it"
				case "OrdersCommand":
					var orders = frames.Read();
					Company.Keep("orders", salesmanId, orders);
					Company.SetConsignmentFromOrders(orders);
					frames.Write(GotIt);
					break;
				case "SignaturesCommand":
					Keep("signatures", salesmanId, frames);
					break;
				case "PaymentsCommand":
					Keep("payments", salesmanId, frames);
					break;
				case "OrdersImagesCommand":
					Keep("orderimages", salesmanId, frames);
					break;
				case "PaymentImagesCommand":
					Keep("paymentimages", salesmanId, frames);
					break;
				case "OrderHistoryCommand":
					Keep("orderhistory", salesmanId, frames);
					break;
				case "ClientNotesCommand":
					Keep("clientnotes", salesmanId, frames);
					break;
				case "ParLevelCommand":
					Keep("parlevels", salesmanId, frames);
					break;
				case "ClientDailyParLevelCommand":
					Keep("dailyparlevels", salesmanId, frames);
					break;
				case "LeftOverInventoryCommand":
					Keep("leftoverinventory", salesmanId, frames);
					break;
				case "BuildToQtyCommand":
					Keep("buildtoqty", salesmanId, frames);
					break;
				case "NewConsignmentCommand":
					var consignment = frames.Read();
					Company.Keep("consignments", salesmanId, consignment);
					Company.SetConsignment(consignment);
					frames.Write(GotIt);
					break;
				case "ClientProdSortCommand":
					Keep("clientprodsort", salesmanId, frames);
					break;
				case "ClientDepartmentsCommand":
					Keep("clientdepartments", salesmanId, frames);
					break;
				case "AssetTrackingCommand":
					Keep("assettracking", salesmanId, frames);
					break;
				case "BackgroundDataSyncOrdersCommand":
					Keep("backgroundorders", salesmanId, frames);
					break;
				case "BackgroundDataSyncRouteCommand":
					Keep("backgroundroutes", salesmanId, frames);
					break;
				case "BackgroundDataSyncInventoryCommand":
					Keep("backgroundinventory", salesmanId, frames);
					break;
				case "SessionCommand":
					Keep("sessions", salesmanId, frames);
					break;
				case "RouteCommand":
					Keep("routes", salesmanId, frames);
					break;
				case "LoadOrderCommand":
					string loadSalesman = frames.ReadString();
					Company.Keep("loadorders", Convert.ToInt32(loadSalesman, CultureInfo.InvariantCulture), frames.Read());
					frames.Write(GotIt);
					break;
				case "DayReportCommand":
					Company.Keep("dayreports", salesmanId, frames.ReadString());
					frames.Write(GotIt);
					break;
				case "UpdateClientNoteCommand":
					string clientId = frames.ReadString();
					string note = frames.ReadString();
					Company.Keep("clientnotes", salesmanId, clientId + "\n" + note);
					Company.SetClient(clientId, 21, note);
					frames.Write(GotIt);
					break;
				case "GetClientPictures":
					frames.Write(Company.ReadFile(Path.Combine("clientpictures", frames.ReadString() + ".zip")));
					break;
				case "SendClientPictures":
					string picturesOf = frames.ReadString();
					var pictures = frames.Read();
					Company.Keep("clientpictures", salesmanId, pictures);
					Directory.CreateDirectory(Path.Combine(Company.Folder, "clientpictures"));
					File.WriteAllBytes(Path.Combine(Company.Folder, "clientpictures", picturesOf + ".zip"), pictures);
					break;
				case "ClientLocationCommand":
					var location = frames.ReadString().Split('|');
					Company.Keep("clientlocations", salesmanId, string.Join("|", location));
					Company.SetClient(location[0], 13, location[1], location[2]);
					frames.Write(GotIt);
					break;
				default:
					frames.Write("unknown command " + command);
					break;
			}
		}

		void Keep(string kind, int salesmanId, Frames frames)
		{
			Company.Keep(kind, salesmanId, frames.Read());
			frames.Write(GotIt);
		}
	}
}
