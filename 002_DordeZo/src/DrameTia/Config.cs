/*
 * Holds every setting of the app as public static fields and persists them as Name=Value text.
 * SettingFields finds the mutable public static fields by reflection. Serialize writes them, with
 * DateTime stored as its ToBinary number, and ReadValues and SetValues parse text back into them.
 * The same path reads the server's ConfigSettings and the salesman's numbering. Initialize runs
 * once per process through CheckIfNeedToCopyConfig: it creates the folders, then reads the full
 * config, then the system settings, then the app status, so each later file overrides the one
 * before. It also gives the device an id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Android.App;
using Android.Content;
using Android.Graphics;

namespace DrameTia
{
	public static class Config
	{
		// the values of ScannerToUse; the screens name them ScannerType and ScanType too (see DordeZo.csproj)
		public static class Scanners
		{
			public const int None = 0;
			public const int Datalogic = 1;
			public const int AppMethod = 4;
		}

		#region connection and device (SaveSystemSettings)

		/// <summary>
		/// These eight fields are the system settings: SaveSystemSettings writes only them, and
		/// ClearSettings leaves them as they are.
		/// </summary>
		public static string IPAddressGateway = "127.0.0.1";
		public static int Port = 9420;
		public static string LanAddress = string.Empty;
		public static string SSID = string.Empty;
		public static int SalesmanId;
		public static string VendorName = string.Empty;
		public static string DeviceId = string.Empty;
		public static int ScannerToUse;

		/// <summary>
		/// These names must match the field names exactly, because Serialize looks each one up with
		/// GetField.
		/// </summary>
		static readonly string[] systemSettings = { "IPAddressGateway", "Port", "LanAddress", "SSID", "SalesmanId", "VendorName", "DeviceId", "ScannerToUse" };

		#endregion

		#region status of the app (SaveAppStatus)

		public static bool AcceptedTermsAndConditions;
		public static bool SignedIn;
		public static bool ButlerSignedIn;
		public static bool AuthorizationFailed;
		public static bool EndingInventoryCounted;
		public static bool ExistPendingTransfer;
		public static string SessionId = string.Empty;
		/// <summary>
		/// Printed-id counters are part of the app status, so SaveLastOrderId rewrites the whole
		/// status file to keep them.
		/// </summary>
		public static long LastPrintedId;
		public static long LastPresalePrintedId;

		/// <summary>
		/// Like systemSettings, these must be real field names. ClearSettings resets these fields
		/// too, since they aren't in systemSettings.
		/// </summary>
		static readonly string[] appStatus = { "AcceptedTermsAndConditions", "SignedIn", "ButlerSignedIn", "AuthorizationFailed", "EndingInventoryCounted", "ExistPendingTransfer", "SessionId", "LastPrintedId", "LastPresalePrintedId" };

		#endregion

		#region company settings (ConfigSettings from the server, SaveSettings)

		public static string InvoicePrefix = string.Empty;
		public static string InvoicePresalePrefix = string.Empty;
		public static string SalesmanSeqPrefix = string.Empty;
		/// <summary>
		/// A DateTime setting travels as the Int64 from ToBinary, not as formatted text.
		/// </summary>
		public static DateTime SalesmanSeqExpirationDate;
		public static int SalesmanSeqFrom;
		public static int SalesmanSeqTo;
		public static bool SalesmanSeqValues;

		public static string CompanyLogo = string.Empty;
		public static int CompanyLogoWidth;
		public static int CompanyLogoHeight;
		public static int CompanyLogoSize;

		public static string AddInventoryPassword = string.Empty;
		public static string AutoEndInventoryPassword = string.Empty;
		public static string InventoryPassword = string.Empty;
		public static string RouteReturnPassword = string.Empty;
		public static string TransferPassword = string.Empty;
		public static string TransferOffPassword = string.Empty;
		public static string InventoryRequestEmail = string.Empty;
		public static string DefaultCreditDetType = string.Empty;
		public static string GroupClientsByCat = string.Empty;
		public static string NewClientExtraFields = string.Empty;
		public static string RenroVoDepartments = string.Empty;
		public static string SurveyQuestions = string.Empty;
		public static string VelbevikSurveyProducts = string.Empty;
		public static string OrderDatePrintFormat = "MM/dd/yyyy hh:mm tt";
		public static string PrintInvoiceSort = string.Empty;
		public static string PrintTaxLabel = "Tax";
		// the printer class the company prints with (PrinterProvider); empty: ZebraFourInchesPrinter1
		public static string PrinterToUse = string.Empty;
		public static string RouteName = string.Empty;
		// the company's own order and credit screens (the screen's class name); empty: the standard ones (DataAccess.ActivityProvider)
		public static string OrderScreen = string.Empty;
		public static string CreditScreen = string.Empty;
		// the company's own add-item screen, the same way
		public static string AddItemScreen = string.Empty;
		// the company's own categories screen for an order, the same way
		public static string CategoriesScreen = string.Empty;
		public static string VersatileDEXVersion = string.Empty;
		public static string ElmetroVersion = string.Empty;

		public static int BarcodeDecoder;
		public static int BranchSiteId;
		public static int SiteId;
		public static int SupervisorId;
		public static int CheckDueInvoicesQtyInCreateOrder;
		public static int ClientNameMaxSize;
		public static int DaysOfProjectionInTemplate;
		/// <summary>
		/// A field's initializer is the default that ClearSettings restores: for example,
		/// DaysToKeepOrder goes back to 30 and Round to 2.
		/// </summary>
		public static int DaysToKeepOrder = 30;
		public static int DaysToKeepSignatures = 30;
		public static int DefaultItem;
		public static int OldPrinter;
		public static int PONumberMaxLength;
		public static int ParLevelHistoryNumVisit;
		/// <summary>
		/// The number of decimals ClientSalesProjection rounds a projection to.
		/// </summary>
		public static int Round = 2;
		public static int SelfServiceInvitation;
		public static int WeeksOfSalesHistory = 4;

		public static double DefaultTaxRate;
		public static double DistanceToOrder;
		public static double MinimumAmount;
		public static double MinimumWeight;
		public static double OrderMinimumQty;
		public static double OrderMinimumTotalPrice;

		public static bool AcceptLoadEditable;
		public static bool AcceptLoadPrintRequired;
		public static bool AddCoreBalance;
		public static bool AddCoresInSalesItem;
		public static bool AddCreditInConsignment;
		public static bool AddInventoryOnPo;
		public static bool AddItemInDefaultUoM;
		public static bool AddQtyTotalRegardlessUoM;
		public static bool AddRelatedItemInCredit;
		public static bool AddSalesInConsignment;
		public static bool AdvanceSequencyNum;
		public static bool AllowAdjPastExpDate;
		/// <summary>
		/// The flags initialized to true stay on after ClearSettings. The rest become false.
		/// </summary>
		public static bool AllowCreditOrders = true;
		public static bool AllowDiscount = true;
		public static bool AllowDiscountPerLine;
		public static bool AllowEditRelated;
		public static bool AllowFreeItems;
		public static bool AllowMultParInvoices;
		public static bool AllowSelectPriceLevel;
		public static bool AlwaysAddItemsToOrder;
		public static bool AlwaysCountInPar;
		public static bool AlwaysShowDefaultUoM;
		public static bool AlwaysUpdateNewPar;
		public static bool AnyPriceIsAcceptable;
		public static bool ApplicationIsInDemoMode;
		public static bool AskDEXUoM;
		public static bool AssetStaysMandatory;
		public static bool AssetTracking;
		public static bool AutoAcceptLoad;
		public static bool AutoGeneratePO;
		public static bool AverageSaleInParLevel;
		public static bool BetaConfigurationView;
		public static bool BetaFeatures;
		public static bool BetaFragments;
		public static bool BillNumRequired;
		public static bool BlackStoneConsigCustom;
		public static bool BrilemexCustomization;
		public static bool BrilenixCustomization;
		public static bool ButlerCustomization;
		public static bool CanAddClient = true;
		public static bool CanChangeSalesmanId = true;
		public static bool CanChangeUoM;
		public static bool CanChangeUoMInTransfer;
		public static bool CanChangeUomInLoad;
		public static bool CanGoBelow0;
		public static bool CanIncreasePrice;
		public static bool CanLeaveBatch;
		public static bool CanModifyConnectSett = true;
		public static bool CanVoidFOrders;
		public static bool CaptureImages;
		public static bool CaribCustomization;
		public static bool CarolinaCustomization;
		public static bool CasaSanchezCustomization;
		public static bool CasaSelrifenCustomization;
		public static bool CatalogQuickAdd;
		public static bool ChargeBatteryRotation;
		public static bool CheckDueInvoicesInCreateOrder;
		public static bool CheckInventoryInPreSale;
		public static bool ClientDailyPL;
		public static bool CloseRouteInPresale;
		public static bool ConcatUPCToName;
		public static bool ConsLotAsDate;
		public static bool ConsParFirstInPresale;
		public static bool Consignment;
		public static bool ConsignmentBeta;
		public static bool ConsignmentKeepPrice;
		public static bool ConsignmentMustCountAll;
		public static bool ConsignmentPresaleOnly;
		public static bool ConsignmentShow0;
		public static bool CoreAsCredit;
		public static bool CreditReasonInLine;
		public static bool CreditTemplate;
		public static bool Cyrazo;
		public static bool Delivery;
		public static bool DeliveryEditable;
		public static bool DeliveryReasonInLine;
		public static bool DeliveryScanning;
		public static bool DexAvailable;
		public static bool DisablePrintEndOfDayReport;
		public static bool DisableRouteReturn;
		public static bool DisplayTaxOnCatalogAndPrint;
		public static bool DollyReminder;
		public static bool DontAllowDecimalsInQty;
		public static bool EditParInHistory;
		public static bool EmailOrder;
		public static bool EmptyEndingInventory;
		public static bool EmptyTruckAtEndOfDay;
		public static bool EnableLiveData;
		public static bool EnableLogin;
		public static bool EnableSampleOrder;
		public static bool EnableSelfServiceModule;
		public static bool EndingInvIsMandatory;
		public static bool FakePreOrder;
		public static bool ForceEODWhenDateChanges;
		public static bool FreeItemsNeedComments;
		public static bool GeneratePreorderNum;
		public static bool GeneratePresaleNumber;
		public static bool GenerateProjection;
		public static bool GroupRelatedWhenPrinting;
		public static bool HiddenItemCustomization;
		public static bool HideInvoiceComment;
		public static bool HideInvoicesAndBalance;
		public static bool HideItemComment;
		public static bool HideOHinSelfService;
		public static bool HideOpenInvoiceTotal;
		public static bool HidePONumber;
		public static bool HidePriceInPrintedLine;
		public static bool HidePriceInSelfService;
		public static bool HidePriceInTransaction;
		public static bool HidePrintedCommentLine;
		public static bool HideProdOnHand;
		public static bool HideSetConsignment;
		public static bool HideSubTotalOrder;
		public static bool HideTotalInPrintedLine;
		public static bool HideTotalOrder;
		public static bool HideTransactionsTotal;
		public static bool HideVoidButton;
		public static bool HideWarehouseOHInLoad;
		public static bool ImageInNoServiceMandatory;
		public static bool ImageInOrderMandatory;
		public static bool IncludeCredInNewParCalc;
		public static bool IncludeRotationInDelivery;
		public static bool ItemGroupedTemplate;
		public static bool IxlenoCustomization;
		public static bool KeepPresaleOrders;
		public static bool LanteLioCustomization;
		public static bool LeftOrderTemplateEmpty;
		public static bool LoadLotInTransfer;
		public static bool LoadOrderEmpty;
		public static bool LoadRequest;
		public static bool LoadRequired;
		public static bool LocationIsMandatory;
		public static bool LockOrderAfterPrinted;
		public static bool LotIsMandatory;
		public static bool LotIsMandatoryBeforeFinalize;
		public static bool LspInAllLines;
		public static bool MagnoliaSetConsignment;
		public static bool MaintainDefault;
		public static bool MasterDevice;
		public static bool MustBeOnlineAlways;
		public static bool MustCompleteRoute;
		public static bool MustEndOfDayDaily;
		public static bool MustEndOrders;
		public static bool MustEnterCaseInOut;
		public static bool MustGenerateProjection;
		public static bool MustPrintPreOrder;
		public static bool MustSendOrdersFirst;
		public static bool MustUpdateDaily;
		public static bool NewClientCanChangePrices;
		public static bool NewClientCanHaveDiscount;
		public static bool NewConsPrinter;
		public static bool NewSyncLoadOnDemand;
		public static bool OnlyKitInCredit;
		public static bool OnlyPresale;
		public static bool OpenTemplateEmptyByDefault;
		public static bool POIsMandatory;
		public static bool ParInConsignment;
		public static bool PaymentAvailable = true;
		public static bool PopulateTemplateAuthProd;
		public static bool PreSale;
		public static bool PreSaleConsigment;
		public static bool PresaleCommMandatory;
		public static bool PresaleShipDate;
		public static bool PrintBillShipDate;
		public static bool PrintClientOpenBalance;
		public static bool PrintClientTotalOpenBalance;
		public static bool PrintCopy;
		public static bool PrintFromClientDetail;
		public static bool PrintInvSettReport;
		public static bool PrintInvoiceNumberDown;
		public static bool PrintIsMandatory;
		public static bool PrintLotOrder;
		public static bool PrintLotPreOrder;
		public static bool PrintNetQty;
		public static bool PrintReportsRequired;
		public static bool PrintTruncateNames;
		public static bool PrintUPC;
		public static bool PrintUpcAsText;
		public static bool PrintZeroesOnPickSheet;
		public static bool PrinterAvailable = true;
		public static bool ProductCatalog = true;
		public static bool RecalculateStops;
		public static bool RemovePayBalFomInvoice;
		public static bool RemoveWarnings;
		public static bool RouteManagement;
		public static bool RouteReturnIsMandatory;
		public static bool SalesByDepartment;
		public static bool SalesHistoryForCredits;
		public static bool SalesmanInCreditDel;
		public static bool ScanBasedTrading;
		public static bool ScanDeliveryChecking;
		public static bool SelectDriverFromPresale;
		public static bool SelectReshipDate;
		public static bool SelectSalesRepForInvoice;
		public static bool SelfService;
		public static bool SelfServiceUser;
		public static bool SellaraCustomization;
		public static bool SendLoadOrder;
		public static bool SendLogByEmail;
		public static bool SendOrderIsMandatory;
		public static bool SensationalAssetTracking;
		public static bool SetPO;
		public static bool SetParLevel;
		public static bool SetShipDate;
		public static bool SettReportInSalesUoM;
		public static bool ShipDateIsMandatory;
		public static bool ShipViaMandatory;
		public static bool ShortInventorySettlement;
		public static bool ShowAddrInClientList;
		public static bool ShowAllAvailableLoads;
		public static bool ShowAvgInCatalog;
		public static bool ShowInvoiceTotal;
		public static bool ShowInvoicesCreditsInPayments;
		public static bool ShowListPriceInAddItem;
		public static bool ShowOnlyInvoiceForSalesman;
		public static bool ShowProductsPerUoM;
		public static bool ShowShipVia;
		public static bool ShowWarehouseInvInSummary;
		public static bool SignatureNameRequired;
		public static bool Simone;
		public static bool SingleScanStroke;
		public static bool SplitDeliveryByDepartment;
		public static bool SyncLoadOnDemand;
		public static bool SyteRaCustomization;
		public static bool Taltavel;
		public static bool TimeSheetCustomization;
		public static bool TotalsByUoMInPdf;
		public static bool TrackInventory = true;
		public static bool TransferComment;
		public static bool TransferPasswordAtSaving;
		public static bool TruckTemperatureReq;
		public static bool UpdateInventoryRegardless;
		public static bool UseAllowance;
		public static bool UseBattery;
		public static bool UseBigFontForPrintDate;
		public static bool UseCatalog;
		public static bool UseClientClassAsCompanyName;
		public static bool UseClientSort;
		public static bool UseClockInOut;
		public static bool UseConsignmentLot;
		public static bool UseCreditAccount;
		public static bool UseDisolSurvey;
		public static bool UseDraggableTemplate;
		public static bool UseElmetroAdvancedCatalog;
		public static bool UseFullConsignment;
		public static bool UseFullTemplate;
		public static bool UseLSP;
		public static bool UseLastUoM;
		public static bool UseLocation;
		public static bool UseLot;
		public static bool UseLotExpiration;
		public static bool UsePairLotQty;
		public static bool UseQuote;
		public static bool UseReship;
		public static bool UseReturnInvoice;
		public static bool UseSurvey;
		public static bool UseTermsInLoadOrder;
		public static bool UseUpc128;
		public static bool UseUpcCheckDigit;
		public static bool UseVelbevikSurvey;
		public static bool UserCanChangePrices;
		public static bool VelbevikCrap;
		public static bool ViewAllComments;
		public static bool WarrantyPerClient;
		public static bool ZeroSoldInConsignment;

		#endregion

		/// <summary>
		/// Readonly fields are not settings: SettingFields skips them, so they are never saved or
		/// overwritten.
		/// </summary>
		public static readonly Color BlueColor = new Color(1, 124, 186);
		public static readonly Color ElmetroBlueColor = new Color(1, 124, 186);
		public static readonly Color PurpleColor = new Color(128, 0, 128);

		// account (ip:port) -> icon set of the launcher
		public static readonly Dictionary<string, string> Icons_Sets = new Dictionary<string, string>();

		/// <summary>
		/// The assembly version. GetAuthString sends it with every authentication.
		/// </summary>
		public static readonly string VersionNumber = typeof(Config).Assembly.GetName().Version.ToString();

		public static string Version
		{
			get { return VersionNumber; }
		}

		#region storage

		// the app's own storage folder on the device
		public static string BasePath
		{
			get { return Application.Context.FilesDir.AbsolutePath; }
		}

		/// <summary>
		/// Every app file lives under this folder, and ForceBackup zips its whole tree.
		/// </summary>
		public static string CodeBase
		{
			get { return Path.Combine(BasePath, "elmetro"); }
		}

		// the app's folder in the device's shared storage (pdfs, exported files)
		public static string ElmetroStorage
		{
			get { return Path.Combine(Application.Context.GetExternalFilesDir(null).AbsolutePath, "Elmetro"); }
		}

		/// <summary>
		/// The settings folder sits inside CodeBase, so a backup carries the settings with the
		/// data.
		/// </summary>
		static string SettingsPath
		{
			get { return Path.Combine(CodeBase, ".settings"); }
		}

		static string SerializedConfigFile
		{
			get { return Path.Combine(CodeBase, "serialized_config"); }
		}

		static string SystemSettingsFile
		{
			get { return Path.Combine(SettingsPath, "system_settings"); }
		}

		static string AppStatusFile
		{
			get { return Path.Combine(SettingsPath, "app_status"); }
		}

		/// <summary>
		/// These paths are built afresh on each call from BasePath. Initialize creates the folders
		/// among them.
		/// </summary>
		public static string DataPath { get { return Path.Combine(CodeBase, "Data"); } }
		public static string OrderPath { get { return Path.Combine(CodeBase, "Orders"); } }
		public static string CurrentOrdersPath { get { return Path.Combine(CodeBase, "CurrentOrders"); } }
		public static string BatchPath { get { return Path.Combine(CodeBase, "Batches"); } }
		public static string PaymentPath { get { return Path.Combine(CodeBase, "Payments"); } }
		public static string SentPaymentPath { get { return Path.Combine(CodeBase, "SentPayments"); } }
		public static string OrderImageStorePath { get { return Path.Combine(CodeBase, "OrderImages"); } }
		public static string PaymentImagesPath { get { return Path.Combine(CodeBase, "PaymentImages"); } }
		public static string ClientPicturesPath { get { return Path.Combine(CodeBase, "ClientPictures"); } }
		public static string SessionPath { get { return Path.Combine(CodeBase, "Sessions"); } }
		public static string EdittedRoutes { get { return Path.Combine(CodeBase, "EdittedRoutes"); } }
		public static string ButlerTransfersOn { get { return Path.Combine(CodeBase, "ButlerTransfersOn"); } }
		public static string ButlerTransfersOff { get { return Path.Combine(CodeBase, "ButlerTransfersOff"); } }

		public static string ClientStoreFile { get { return Path.Combine(DataPath, "clients.cvs"); } }
		public static string ProductStoreFile { get { return Path.Combine(DataPath, "products.cvs"); } }
		public static string InventoryStoreFile { get { return Path.Combine(DataPath, "inventory.cvs"); } }
		public static string AcceptInventoryFile { get { return Path.Combine(DataPath, "accept_inventory.cvs"); } }
		public static string DeliveryFile { get { return Path.Combine(DataPath, "delivery.cvs"); } }
		public static string DeliveryNewClientsFile { get { return Path.Combine(DataPath, "delivery_new_clients.cvs"); } }
		public static string TmpDeliveryClientsFile { get { return Path.Combine(DataPath, "tmp_delivery_clients.cvs"); } }
		public static string OrderHistoryFile { get { return Path.Combine(DataPath, "order_history.cvs"); } }
		public static string ProjectionFile { get { return Path.Combine(DataPath, "projection.cvs"); } }
		public static string ParLevelHistoryFile { get { return Path.Combine(DataPath, "par_level_history.cvs"); } }
		public static string ClientNotesStoreFile { get { return Path.Combine(DataPath, "client_notes.cvs"); } }
		public static string ClientProdSortFile { get { return Path.Combine(DataPath, "client_prod_sort.cvs"); } }
		public static string ClientSalesProjectionFile { get { return Path.Combine(DataPath, "client_sales_projection.cvs"); } }
		public static string ConsignmentParFile { get { return Path.Combine(DataPath, "consignment_par.cvs"); } }
		public static string ParLevelFile { get { return Path.Combine(DataPath, "par_level.cvs"); } }
		public static string DailyParLevelFile { get { return Path.Combine(DataPath, "daily_par_level.cvs"); } }
		public static string SavedDailyParLevelFile { get { return Path.Combine(DataPath, "saved_daily_par_level.cvs"); } }
		public static string LoadOrderFile { get { return Path.Combine(DataPath, "load_order.cvs"); } }
		public static string TransferOnFile { get { return Path.Combine(DataPath, "transfer_on.cvs"); } }
		public static string TransferOffFile { get { return Path.Combine(DataPath, "transfer_off.cvs"); } }
		public static string VersionFile { get { return Path.Combine(DataPath, "version_checked"); } }
		public static string LogoStorePath { get { return Path.Combine(CodeBase, "logo.png"); } }
		/// <summary>
		/// The log files sit in BasePath, outside CodeBase, so a backup does not include them.
		/// </summary>
		public static string LogFile { get { return Path.Combine(BasePath, "logfile.txt"); } }
		public static string LogFilePrevious { get { return Path.Combine(BasePath, "logfile_1.txt"); } }

		#endregion

		// the server the app syncs with: the LAN server when on the company's wifi
		public static string ConnectionAddress
		{
			get
			{
				// The LAN server is used only when LanAddress and SSID are both set and the
				// current wifi name equals SSID. In every other case it is the gateway address.
				if (!string.IsNullOrEmpty(LanAddress) && !string.IsNullOrEmpty(SSID) && GetSSID() == SSID)
					return LanAddress;
				return IPAddressGateway;
			}
		}

		/// <summary>
		/// Set once Initialize has finished, so that CheckIfNeedToCopyConfig does the work only
		/// once per process.
		/// </summary>
		static bool initialized;

		// Sets the folders up and reads back what the app saved.
		public static void Initialize()
		{
			// The folders are created before anything reads or writes them. CreateDirectory does
			// nothing for a folder that already exists.
			foreach (var dir in new[] { CodeBase, SettingsPath, ElmetroStorage, DataPath, OrderPath, CurrentOrdersPath, BatchPath, PaymentPath, SentPaymentPath,
				OrderImageStorePath, PaymentImagesPath, ClientPicturesPath, SessionPath, EdittedRoutes, ButlerTransfersOn, ButlerTransfersOff })
				Directory.CreateDirectory(dir);

			// The full config holds every setting, including the system and status ones. The two
			// files read after it override those fields with their own values.
			if (File.Exists(SerializedConfigFile))
				SetConfigSettings(File.ReadAllText(SerializedConfigFile), true);
			if (File.Exists(SystemSettingsFile))
				SetConfigSettings(File.ReadAllText(SystemSettingsFile), true);
			if (File.Exists(AppStatusFile))
			{
				// The DataAccess values below share the status file. SetValues skips them because
				// Config has no fields with those names, so they are read here one by one.
				var values = ReadValues(File.ReadAllText(AppStatusFile));
				SetValues(values);
				string value;
				if (values.TryGetValue("ReceivedData", out value))
					DataAccess.ReceivedData = Convert.ToBoolean(value, CultureInfo.InvariantCulture);
				if (values.TryGetValue("PendingLoadToAccept", out value))
					DataAccess.PendingLoadToAccept = Convert.ToBoolean(value, CultureInfo.InvariantCulture);
				if (values.TryGetValue("LastEndOfDay", out value))
					DataAccess.LastEndOfDay = DateTime.FromBinary(Convert.ToInt64(value, CultureInfo.InvariantCulture));
				if (values.TryGetValue("WaitBeforeStart", out value))
					DataAccess.WaitBeforeStart = Convert.ToInt32(value, CultureInfo.InvariantCulture);
				if (values.TryGetValue("CommunicatorVersion", out value))
					DataAccess.CommunicatorVersion = value;
			}

			// A new install has no DeviceId. It takes the Android ID and saves it at once, so
			// later starts reuse it.
			if (string.IsNullOrEmpty(DeviceId))
			{
				DeviceId = Android.Provider.Settings.Secure.GetString(Android.App.Application.Context.ContentResolver, Android.Provider.Settings.Secure.AndroidId);
				SaveSystemSettings();
			}

			initialized = true;
		}

		// The app starts here: the first time in this process the settings and the data are read back.
		public static void CheckIfNeedToCopyConfig(Context context)
		{
			if (initialized)
				return;
			Initialize();
			// The settings have to be read before the data, since the data paths and options come
			// from them.
			DataAccessEx.Initialize();
		}

		// every setting; the system and status files are read after it at start, so they get the same values
		public static void SaveSettings()
		{
			// Writes into CodeBase without creating it, so the folder must already exist, as
			// Initialize makes it.
			File.WriteAllText(SerializedConfigFile, SerializeConfig());
			SaveSystemSettings();
			SaveAppStatus();
		}

		public static void SaveSystemSettings()
		{
			Directory.CreateDirectory(SettingsPath);
			File.WriteAllText(SystemSettingsFile, Serialize(systemSettings));
		}

		public static void SaveAppStatus()
		{
			// The status fields go first, then the DataAccess values under names Initialize looks
			// up. ToBinary keeps the DateTime's Kind when it is read back.
			var sb = new StringBuilder(Serialize(appStatus));
			sb.AppendLine("ReceivedData=" + DataAccess.ReceivedData.ToString(CultureInfo.InvariantCulture));
			sb.AppendLine("PendingLoadToAccept=" + DataAccess.PendingLoadToAccept.ToString(CultureInfo.InvariantCulture));
			sb.AppendLine("LastEndOfDay=" + DataAccess.LastEndOfDay.ToBinary().ToString(CultureInfo.InvariantCulture));
			sb.AppendLine("WaitBeforeStart=" + DataAccess.WaitBeforeStart.ToString(CultureInfo.InvariantCulture));
			sb.AppendLine("CommunicatorVersion=" + DataAccess.CommunicatorVersion);
			Directory.CreateDirectory(SettingsPath);
			File.WriteAllText(AppStatusFile, sb.ToString());
		}

		public static void SaveSessionId()
		{
			// Session id and last order id are both status fields, so saving either rewrites the
			// whole status file.
			SaveAppStatus();
		}

		public static void SaveLastOrderId()
		{
			SaveAppStatus();
		}

		public static void SaveLastEndOfDay()
		{
			DataAccess.LastEndOfDay = DateTime.Now;
			SaveAppStatus();
		}

		public static DateTime GetLastEndOfDay()
		{
			return DataAccess.LastEndOfDay;
		}

		// Back to the settings of a new install; the server address and the salesman stay.
		public static void ClearSettings()
		{
			foreach (var field in SettingFields())
			{
				// Every setting except the system settings gets the value captured in defaults,
				// and that includes the status fields. The system settings file is not deleted, so
				// the next start reads those values back.
				if (!systemSettings.Contains(field.Name))
					field.SetValue(null, defaults[field.Name]);
			}
			if (File.Exists(SerializedConfigFile))
				File.Delete(SerializedConfigFile);
			if (File.Exists(AppStatusFile))
				File.Delete(AppStatusFile);
		}

		// every setting as Name=Value lines; the server's ConfigSettings come in the same form
		public static string SerializeConfig()
		{
			return Serialize(SettingFields().Select(x => x.Name));
		}

		public static void SetConfigSettings(string settings, bool fromDownload)
		{
			SetValues(ReadValues(settings));
		}

		// the salesman's invoice numbering, from SalesmanSettingsCommand, in the Name=Value form
		public static void SetSalesmanSettings(string settings)
		{
			SetValues(ReadValues(settings));
			// Set even when the text holds no valid value, because SetValues only logs bad
			// entries.
			SalesmanSeqValues = true;
		}

		public static string GetAuthString()
		{
			// Salesman, device and version joined by "|": salesman 12 gives "12|" then the device
			// id, then "|" and the assembly version.
			return SalesmanId.ToString(CultureInfo.InvariantCulture) + "|" + DeviceId + "|" + VersionNumber;
		}

		public static string GetDeviceInfo()
		{
			return Android.OS.Build.Manufacturer + " " + Android.OS.Build.Model + " " + Android.OS.Build.VERSION.Release;
		}

		public static string GetSSID()
		{
			var wifi = (Android.Net.Wifi.WifiManager)Application.Context.GetSystemService(Context.WifiService);
			if (wifi == null || wifi.ConnectionInfo == null || string.IsNullOrEmpty(wifi.ConnectionInfo.SSID))
				return string.Empty;
			// Android reports the SSID wrapped in double quotes, so they are stripped before it is
			// compared with SSID.
			return wifi.ConnectionInfo.SSID.Trim('"');
		}

		public static bool IsTablet(Context context)
		{
			// A smallest width of 600dp or more counts as a tablet.
			return context.Resources.Configuration.SmallestScreenWidthDp >= 600;
		}

		public static bool UseFullTemplateForClient(Client client)
		{
			return UseFullTemplate;
		}

		public static bool UseAllowanceForOrder(Order order, bool damaged = false)
		{
			// Allowance applies only when the company uses it, the order isn't a presale, and the
			// line isn't damaged. For example, a presale order returns false even with
			// UseAllowance on.
			return UseAllowance && !order.AsPresale && !damaged;
		}

		// the price field of a line is editable; how far it may go is checked when the price is set
		public static bool CanChangePrice(Order order, Product product, bool isCredit)
		{
			return UserCanChangePrices || CanIncreasePrice;
		}

		#region Name=Value settings

		/// <summary>
		/// Static initializers run in the order they are written, so this table captures the
		/// initializer values of the fields above it. That happens before any method can run
		/// SetValues.
		/// </summary>
		static readonly Dictionary<string, object> defaults = SettingFields().ToDictionary(x => x.Name, x => x.GetValue(null));

		static IEnumerable<FieldInfo> SettingFields()
		{
			// Only public static fields that are neither readonly nor const count as settings. The
			// private lists, defaults and the nested Scanners constants are left out.
			return typeof(Config).GetFields(BindingFlags.Public | BindingFlags.Static).Where(x => !x.IsInitOnly && !x.IsLiteral);
		}

		static string Serialize(IEnumerable<string> names)
		{
			var sb = new StringBuilder();
			foreach (var name in names)
			{
				// GetField without binding flags finds public fields, which every name passed here
				// is. Convert.ToString writes a null string as empty and a bool as True or False.
				var value = typeof(Config).GetField(name).GetValue(null);
				if (value is DateTime)
					value = ((DateTime)value).ToBinary();
				sb.AppendLine(name + "=" + Convert.ToString(value, CultureInfo.InvariantCulture));
			}
			return sb.ToString();
		}

		static Dictionary<string, string> ReadValues(string settings)
		{
			var values = new Dictionary<string, string>();
			// The server may separate lines with "<br>". A line with no "=" or starting with "="
			// is skipped, and only the first "=" splits, so a value may hold more. When a key
			// repeats, the last value wins.
			foreach (var line in settings.Replace("<br>", "\n").Split('\n'))
			{
				int index = line.IndexOf('=');
				if (index > 0)
					values[line.Substring(0, index).Trim()] = line.Substring(index + 1).TrimEnd('\r');
			}
			return values;
		}

		static void SetValues(Dictionary<string, string> values)
		{
			foreach (var pair in values)
			{
				var field = typeof(Config).GetField(pair.Key, BindingFlags.Public | BindingFlags.Static);
				// Unknown names, including the extra DataAccess keys of the status file, are
				// ignored, as are readonly and const fields.
				if (field == null || field.IsInitOnly || field.IsLiteral)
					continue;
				try
				{
					// Bools parse only as True or False in any case, so "1" for a bool is a
					// FormatException. It is logged and the field keeps its old value. Any other
					// kind of exception is not caught here.
					if (field.FieldType == typeof(DateTime))
						field.SetValue(null, DateTime.FromBinary(Convert.ToInt64(pair.Value, CultureInfo.InvariantCulture)));
					else
						field.SetValue(null, Convert.ChangeType(pair.Value, field.FieldType, CultureInfo.InvariantCulture));
				}
				catch (Exception e) when (e is FormatException || e is OverflowException || e is InvalidCastException)
				{
					Logger.CreateLog("Wrong value for setting " + pair.Key + ": " + pair.Value);
				}
			}
		}

		#endregion
	}
}
