#pragma warning disable 1591

namespace DordeZo {
	public partial class Resource {
		
		public partial class Id {
			
			/// <summary>
			/// Opens the lowercase run. 2131231870 is one above VoidButton's 2131231869, the top
			/// uppercase value, so the case of a name's first letter decides its range, not where
			/// the name appears in this list. The eleven acceptInventoryLayout constants below take
			/// 2131231870 through 2131231880 in a row.
			/// </summary>
			public const int acceptInventoryLayoutCustomerName = 2131231870;
			
			public const int acceptInventoryLayoutNumber = 2131231871;
			
			public const int acceptInventoryLayoutPrintButton = 2131231872;
			
			public const int acceptInventoryLayoutProductList = 2131231873;
			
			public const int acceptInventoryLayoutSaveButton = 2131231874;
			
			public const int acceptInventoryLayoutSearchButton = 2131231875;
			
			/// <summary>
			/// A name that is a prefix of a longer one sorts first. Total gets 2131231876,
			/// TotalAmount 2131231877 and TotalAmountLabel 2131231878, followed by TotalQty and
			/// TotalWeight.
			/// </summary>
			public const int acceptInventoryLayoutTotal = 2131231876;
			
			public const int acceptInventoryLayoutTotalAmount = 2131231877;
			
			public const int acceptInventoryLayoutTotalAmountLabel = 2131231878;
			
			public const int acceptInventoryLayoutTotalQty = 2131231879;
			
			public const int acceptInventoryLayoutTotalWeight = 2131231880;
			
			/// <summary>
			/// Although it is listed right after the acceptInventoryLayout group, this uppercase
			/// name is in the other run at 2131230721, one above ALT's 2131230720, the lowest value
			/// in the class. C# treats acceptInventory and AcceptLoad as unrelated identifiers, so
			/// a mistyped first letter here is a compile error.
			/// </summary>
			public const int AcceptLoadCellAmount = 2131230721;
			
			public const int AcceptLoadCellCheckBox = 2131230722;
			
			public const int AcceptLoadCellClientName = 2131230723;
			
			public const int AcceptLoadCellLabel = 2131230724;
			
			public const int AcceptLoadCellOrderNumber = 2131230725;
			
			public const int AcceptLoadCellTotalItems = 2131230726;
			
			public const int AcceptLoadCellTotalQty = 2131230727;
			
			public const int AcceptLoadCellTotalWeight = 2131230728;
			
			/// <summary>
			/// AcceptLoadList, 2131230729, sits between the AcceptLoadCell group ending at
			/// 2131230728 and the AcceptLoadOrder group starting at 2131230730, because 'C' &lt;
			/// 'L' &lt; 'O' at the first differing character.
			/// </summary>
			public const int AcceptLoadList = 2131230729;
			
			public const int AcceptLoadOrderCancelButton = 2131230730;
			
			public const int AcceptLoadOrderDateButton = 2131230731;
			
			public const int AcceptLoadOrderNextButton = 2131230732;
			
			public const int AcceptLoadOrderSelectAll = 2131230733;
			
			public const int AcceptLoadOrderTotalAmount = 2131230734;
			
			public const int AcceptLoadOrderTotalDeliveries = 2131230735;
			
			public const int AcceptLoadOrderTotalItems = 2131230736;
			
			public const int AcceptLoadOrderTotalLoads = 2131230737;
			
			public const int AcceptLoadOrderTotalQty = 2131230738;
			
			public const int AcceptLoadOrderTotalStops = 2131230739;
			
			public const int AcceptLoadOrderTotalWeight = 2131230740;
			
			/// <summary>
			/// A value compared against a selected menu item's ID in an options-menu handler. Being
			/// const, it can stand directly as a switch case label, which a static readonly field
			/// could not.
			/// </summary>
			public const int acceptOrdersMenuPrint = 2131231881;
			
			/// <summary>
			/// action0 holds 2131231882 and actions holds 2131231900, although actions is declared
			/// before action_bar. In ordinal order '0' (0x30) &lt; '_' (0x5F) &lt; 's' (0x73), so
			/// every action_ name, from action_bar at 2131231883 to action_text at 2131231899,
			/// falls between them.
			/// </summary>
			public const int action0 = 2131231882;
			
			public const int actions = 2131231900;
			
			/// <summary>
			/// These lowercase names with underscores are mixed into the same class as the
			/// mixed-case ones. Both kinds share the one Resource.Id namespace, so a new name must
			/// not repeat any existing one exactly, case included.
			/// </summary>
			public const int action_bar = 2131231883;
			
			public const int action_bar_activity_content = 2131231884;
			
			public const int action_bar_container = 2131231885;
			
			public const int action_bar_root = 2131231886;
			
			public const int action_bar_spinner = 2131231887;
			
			public const int action_bar_subtitle = 2131231888;
			
			public const int action_bar_title = 2131231889;
			
			public const int action_container = 2131231890;
			
			public const int action_context_bar = 2131231891;
			
			public const int action_divider = 2131231892;
			
			public const int action_image = 2131231893;
			
			public const int action_menu_divider = 2131231894;
			
			public const int action_menu_presenter = 2131231895;
			
			public const int action_mode_bar = 2131231896;
			
			public const int action_mode_bar_stub = 2131231897;
			
			public const int action_mode_close_button = 2131231898;
			
			/// <summary>
			/// action_text, 2131231899, is the last of the action_ block. The next value,
			/// 2131231900, goes to actions, declared earlier in this list.
			/// </summary>
			public const int action_text = 2131231899;
			
			public const int activity_chooser_view_content = 2131231901;
			
			/// <summary>
			/// The @ prefix makes the word a plain identifier, so callers write Resource.Id.add or
			/// Resource.Id.@add. Both refer to 2131231902.
			/// </summary>
			public const int @add = 2131231902;
			
			public const int addClientAddBillToButton = 2131231903;
			
			public const int addClientLabel9 = 2131231904;
			
			public const int addClientLabel98 = 2131231905;
			
			public const int addClientLayoutAddress1Text = 2131231906;
			
			public const int addClientLayoutAddress2Text = 2131231907;
			
			public const int addClientLayoutCanChangePrices = 2131231908;
			
			public const int addClientLayoutCityText = 2131231909;
			
			public const int addClientLayoutCommentText = 2131231910;
			
			public const int addClientLayoutContactText = 2131231911;
			
			public const int addClientLayoutEmailText = 2131231912;
			
			public const int addClientLayoutNameText = 2131231913;
			
			public const int addClientLayoutPhoneText = 2131231914;
			
			public const int addClientLayoutSaveButton = 2131231915;
			
			public const int addClientLayoutStateText = 2131231916;
			
			/// <summary>
			/// Uppercase letters sort before lowercase ones. addClientLayoutTaxable (2131231917)
			/// and addClientLayoutZipText (2131231918) therefore come before
			/// addClientLayouttableRow19 (2131231919), even though the tableRow names are declared
			/// above them.
			/// </summary>
			public const int addClientLayouttableRow19 = 2131231919;
			
			public const int addClientLayouttableRow21 = 2131231920;
			
			public const int addClientLayouttableRow22 = 2131231921;
			
			public const int addClientLayouttableRow44 = 2131231922;
			
			public const int addClientLayouttableRow98 = 2131231923;
			
			public const int addClientLayoutTaxable = 2131231917;
			
			public const int addClientLayoutZipText = 2131231918;
			
			/// <summary>
			/// addClientLicense and addClientLicenseText take 2131231924 and 2131231925. The
			/// shorter name is a prefix of the longer, so it gets the lower number.
			/// </summary>
			public const int addClientLicense = 2131231924;
			
			public const int addClientLicenseText = 2131231925;
			
			/// <summary>
			/// AddItem, 2131230741, is a prefix of every AddItemActivity name, so it precedes them.
			/// AddItemActivityAllowanceLayout follows at 2131230742.
			/// </summary>
			public const int AddItem = 2131230741;
			
			public const int AddItemActivityAllowanceLayout = 2131230742;
			
			public const int AddItemActivityAllowanceTV = 2131230743;
			
			public const int AddItemActivityLayoutAddOrder = 2131230744;
			
			public const int AddItemActivityLayoutQuavaniaLot = 2131230745;
			
			public const int AddItemActivityLayoutAverageWeight = 2131230746;
			
			public const int AddItemActivityLayoutComments = 2131230747;
			
			public const int AddItemActivityLayoutCommentsLayout = 2131230748;
			
			public const int AddItemActivityLayoutDiscountPerLine = 2131230749;
			
			public const int AddItemActivityLayoutDiscountPerLineAmount = 2131230750;
			
			public const int AddItemActivityLayoutDiscountPerLineAmountQty = 2131230751;
			
			public const int AddItemActivityLayoutDiscountPerLinePercentage = 2131230752;
			
			public const int AddItemActivityLayoutDiscountPerLinePercentageAmount = 2131230753;
			
			public const int AddItemActivityLayoutDiscountPerLinePercentageQty = 2131230754;
			
			public const int AddItemActivityLayoutIdeal = 2131230755;
			
			public const int AddItemActivityLayoutListPrice = 2131230756;
			
			public const int AddItemActivityLayoutLot = 2131230757;
			
			public const int AddItemActivityLayoutLotExp = 2131230758;
			
			public const int AddItemActivityLayoutLotExpLayout = 2131230759;
			
			/// <summary>
			/// OneLineCheckbox is declared before OnHand but holds the larger value, 2131230762.
			/// "OnH" sorts before "One" because 'H' (0x48) &lt; 'e' (0x65), so OnHand takes
			/// 2131230760 and OnHandLotLayout 2131230761.
			/// </summary>
			public const int AddItemActivityLayoutOneLineCheckbox = 2131230762;
			
			public const int AddItemActivityLayoutOnHand = 2131230760;
			
			public const int AddItemActivityLayoutOnHandLotLayout = 2131230761;
			
			public const int AddItemActivityLayoutPreviousLots = 2131230763;
			
			public const int AddItemActivityLayoutPrice = 2131230764;
			
			public const int AddItemActivityLayoutPriceButton = 2131230765;
			
			public const int AddItemActivityLayoutProdLot = 2131230766;
			
			public const int AddItemActivityLayoutProdLotLayout = 2131230767;
			
			public const int AddItemActivityLayoutProductImageLayoutImage = 2131230768;
			
			public const int AddItemActivityLayoutProductName = 2131230769;
			
			public const int AddItemActivityLayoutQty = 2131230770;
			
			public const int AddItemActivityLayoutQtyLabel = 2131230771;
			
			/// <summary>
			/// Named as it stands, entirely in lowercase, which places it in the second run at
			/// 2131231926 even though it is listed among the AddItemActivityLayout constants. The
			/// next line's constant is at 2131231927.
			/// </summary>
			public const int additemactivitylayoutrandomweightlay0out = 2131231926;
			
			public const int additemactivitylayoutrandomweighttextview = 2131231927;
			
			public const int AddItemActivityLayoutReasonButton = 2131230772;
			
			public const int AddItemActivityLayoutReasonLayout = 2131230773;
			
			public const int AddItemActivityLayoutTotal = 2131230774;
			
			public const int AddItemActivityLayoutTotalWeight = 2131230775;
			
			public const int AddItemActivityLayoutUMOLayout = 2131230776;
			
			public const int AddItemActivityLayoutUofM = 2131230777;
			
			public const int AddItemActivityLayoutViewFreeItem = 2131230778;
			
			public const int AddItemActivityLayoutViewLastSoldPrice = 2131230779;
			
			public const int AddItemActivityLayoutViewProductDetails = 2131230780;
			
			public const int AddItemActivityTax = 2131230781;
			
			public const int AddItemActivityTaxAndAllowance = 2131230782;
			
			public const int AddItemOnHandLayout = 2131230783;
			
			public const int AddItemOnPOLayout = 2131230784;
			
			public const int AddItemOnPOText = 2131230785;
			
			public const int AddOrdersButton = 2131230786;
			
			public const int AddPosButton = 2131230787;
			
			/// <summary>
			/// AddQtyButton holds 2131230789 and AddQUotesButton, declared after it, holds
			/// 2131230788. At the fourth-to-last differing character, 'U' (0x55) sorts before 't'
			/// (0x74).
			/// </summary>
			public const int AddQtyButton = 2131230789;
			
			public const int AddQUotesButton = 2131230788;
			
			public const int AddToRoute = 2131230790;
			
			public const int adjust_height = 2131231928;
			
			public const int adjust_width = 2131231929;
			
			public const int alertTitle = 2131231930;
			
			public const int all = 2131231931;
			
			/// <summary>
			/// ALT holds 2131230720, the smallest value in the class. The all-capitals name sorts
			/// ahead of every mixed-case uppercase name because "AL" is below "Ac" through "Av".
			/// </summary>
			public const int ALT = 2131230720;
			
			public const int always = 2131231932;
			
			public const int Amount = 2131230791;
			
			public const int AmountLabel = 2131230792;
			
			/// <summary>
			/// async is a contextual keyword. The @ prefix keeps the identifier valid in any
			/// position, and the value 2131231933 follows all at 2131231931 and always at
			/// 2131231932.
			/// </summary>
			public const int @async = 2131231933;
			
			public const int auto = 2131231934;
			
			public const int Availability = 2131230793;
			
			public const int AverageWeight = 2131230794;
			
			public const int AvgSoldByCustomerTextView = 2131230795;
			
			public const int AvgWeight = 2131230796;
			
			public const int background_image = 2131231935;
			
			public const int barcodeImg = 2131231936;
			
			/// <summary>
			/// The BatchActivityLayout group runs from 2131230798 to 2131230810. A handler that
			/// switches over these IDs needs one case per constant, because no range check can
			/// stand in for them.
			/// </summary>
			public const int BatchActivityLayoutAmount = 2131230798;
			
			public const int BatchActivityLayoutClockIn = 2131230799;
			
			public const int BatchActivityLayoutClockOutButton = 2131230800;
			
			public const int BatchActivityLayoutClockOutText = 2131230801;
			
			public const int BatchActivityLayoutFinalize = 2131230802;
			
			public const int BatchActivityLayoutOrders = 2131230803;
			
			public const int BatchActivityLayoutPick = 2131230804;
			
			public const int BatchActivityLayoutPrintLabel = 2131230805;
			
			public const int BatchActivityLayoutQtyOrd = 2131230806;
			
			public const int BatchActivityLayoutQtyRet = 2131230807;
			
			public const int BatchActivityLayoutReship = 2131230808;
			
			public const int BatchActivityLayoutViewDex = 2131230809;
			
			public const int BatchActivityLayoutVoid = 2131230810;
			
			/// <summary>
			/// BatchDeparment and BatchDepartment are different spellings. The BatchDeparment group
			/// ends at 2131230821 and BatchDepartmentDelete continues at 2131230822. Because these
			/// are named constants, a misspelling that matches neither spelling fails to compile.
			/// </summary>
			public const int BatchDeparmentAddItems = 2131230811;
			
			public const int BatchDeparmentClientName = 2131230812;
			
			public const int BatchDeparmentDropDown = 2131230813;
			
			public const int BatchDeparmentDropDownAddDepartment = 2131230814;
			
			public const int BatchDeparmentList = 2131230815;
			
			public const int BatchDeparmentOrdersListView = 2131230816;
			
			public const int BatchDeparmentSelectedDep = 2131230817;
			
			public const int BatchDeparmentSelectedDepEdit = 2131230818;
			
			public const int BatchDeparmentSelectedDepSwitch = 2131230819;
			
			public const int BatchDeparmentSelectedLayout = 2131230820;
			
			public const int BatchDeparmentSelector = 2131230821;
			
			public const int BatchDepartmentDelete = 2131230822;
			
			public const int BatchDepartmentDone = 2131230823;
			
			public const int BatchDepartmentFilter = 2131230824;
			
			public const int BatchDepartmentPrint = 2131230825;
			
			public const int BatchDepartmentSend = 2131230826;
			
			/// <summary>
			/// The lowercase batchDepMenu constants, from 2131231937 to 2131231941, are a separate
			/// run from the uppercase BatchDepartment constants above. Confusing the two compiles
			/// but yields a different number.
			/// </summary>
			public const int batchDepMenuComments = 2131231937;
			
			public const int batchDepMenuDelete = 2131231938;
			
			public const int batchDepMenuEmail = 2131231939;
			
			public const int batchDepMenuSetPO = 2131231940;
			
			public const int batchDepMenuSetShipDate = 2131231941;
			
			public const int BatteryValuesLayout = 2131230827;
			
			public const int BatteryValuesLayoutAdjustment = 2131230828;
			
			public const int BatteryValuesLayoutAdjustmentQty = 2131230829;
			
			public const int BatteryValuesLayoutCores = 2131230830;
			
			public const int BatteryValuesLayoutCoresQty = 2131230831;
			
			public const int BatteryValuesLayoutRotated = 2131230832;
			
			public const int BatteryValuesLayoutRotatedQty = 2131230833;
			
			/// <summary>
			/// Begining (2131230834) and beginning (2131231942) are different constants in
			/// different runs. Passing one where the other's view exists makes FindViewById return
			/// null.
			/// </summary>
			public const int Begining = 2131230834;
			
			public const int beginning = 2131231942;
			
			/// <summary>
			/// Named as it stands. The two capitals sort before "Ba" because 'I' (0x49) &lt; 'a'
			/// (0x61), so it holds 2131230797, between AvgWeight at 2131230796 and
			/// BatchActivityLayoutAmount at 2131230798.
			/// </summary>
			public const int BI = 2131230797;
			
			public const int billToAddress1 = 2131231943;
			
			public const int billToAddress2 = 2131231944;
			
			public const int billToCancelButton = 2131231945;
			
			public const int billToCheckBox = 2131231946;
			
			public const int billToCity = 2131231947;
			
			public const int billToSaveButton = 2131231948;
			
			public const int billToState = 2131231949;
			
			public const int billToZipCode = 2131231950;
			
			public const int black_bold_text = 2131231951;
			
			public const int blocking = 2131231952;
			
			public const int bluetoothAddress = 2131231953;
			
			public const int bottom = 2131231954;
			
			public const int browser_actions_header_text = 2131231955;
			
			/// <summary>
			/// browser_actions_menu_items holds 2131231958, after menu_item_icon (2131231956) and
			/// menu_item_text (2131231957). "item_" sorts before "items" because '_' (0x5F) &lt;
			/// 's' (0x73).
			/// </summary>
			public const int browser_actions_menu_items = 2131231958;
			
			public const int browser_actions_menu_item_icon = 2131231956;
			
			public const int browser_actions_menu_item_text = 2131231957;
			
			public const int browser_actions_menu_view = 2131231959;
			
			/// <summary>
			/// button1 and button2 are 2131231960 and 2131231961. They are consecutive because no
			/// other name sorts between them.
			/// </summary>
			public const int button1 = 2131231960;
			
			public const int button2 = 2131231961;
			
			public const int buttonPanel = 2131231962;
			
			public const int buttonsLayout = 2131231963;
			
			public const int calcRetPrice = 2131231964;
			
			public const int calcRetPriceUnit = 2131231965;
			
			public const int cameraPreview = 2131231966;
			
			/// <summary>
			/// CancelButton, 2131230838, follows the capitals-only names CI, CINV and CTRL at
			/// 2131230835 to 2131230837, because 'a' sorts after every uppercase letter.
			/// </summary>
			public const int CancelButton = 2131230838;
			
			public const int cancel_action = 2131231967;
			
			public const int caption = 2131231968;
			
			public const int cart = 2131231969;
			
			public const int CasesInEt = 2131230839;
			
			public const int CasesInLayout = 2131230840;
			
			public const int CasesInTv = 2131230841;
			
			public const int CasesOutEt = 2131230842;
			
			public const int CasesOutLayout = 2131230843;
			
			public const int CasesOutTv = 2131230844;
			
			public const int CatalogAddComment = 2131230845;
			
			public const int CatalogAddDiscountLink = 2131230846;
			
			public const int CatalogAddFreeItem = 2131230847;
			
			public const int CatalogAddLot = 2131230848;
			
			public const int CatalogAddLotLayout = 2131230849;
			
			public const int CatalogAddPrice = 2131230850;
			
			public const int CatalogAddPriceLayout = 2131230851;
			
			public const int CatalogAddPriceLayout2 = 2131230852;
			
			public const int CatalogAddProductLot = 2131230853;
			
			public const int CatalogAddProductLotLayout = 2131230854;
			
			public const int CatalogAddQty = 2131230855;
			
			public const int CatalogAddQtyLabel = 2131230856;
			
			public const int CatalogAddReason = 2131230857;
			
			public const int CatalogAddReasonLayout = 2131230858;
			
			public const int CatalogAddReqByWeight = 2131230859;
			
			public const int CatalogAddUoM = 2131230860;
			
			public const int CatalogAddUoMLayout = 2131230861;
			
			public const int CatalogAddUseLSP = 2131230862;
			
			public const int CatalogDate1 = 2131230863;
			
			public const int CatalogDate2 = 2131230864;
			
			public const int CatalogDate3 = 2131230865;
			
			public const int CatalogDec = 2131230866;
			
			public const int CatalogDetailCellEditButton = 2131230867;
			
			public const int CatalogDetailCellLot = 2131230868;
			
			public const int CatalogDetailCellPrice = 2131230869;
			
			public const int CatalogDetailCellProductName = 2131230870;
			
			public const int CatalogDetailCellType = 2131230871;
			
			public const int CatalogDetailCellUoM = 2131230872;
			
			public const int CatalogDetailCellWeightLabel = 2131230873;
			
			public const int CatalogDetailCellWeightLayout = 2131230874;
			
			public const int CatalogDetailCellWeightTotal = 2131230875;
			
			public const int CatalogDetaillayout = 2131230876;
			
			public const int CatalogFreeItem = 2131230877;
			
			public const int CatalogHeaderlayout = 2131230878;
			
			public const int CatalogHistoryLayout = 2131230879;
			
			public const int CatalogImage = 2131230880;
			
			public const int CatalogImageCellLayoutAddQty = 2131230881;
			
			public const int CatalogImageCellLayoutAvgLabel = 2131230882;
			
			public const int CatalogImageCellLayoutAvgLayout = 2131230883;
			
			public const int CatalogImageCellLayoutAvgQty = 2131230884;
			
			public const int CatalogImageCellLayoutAvgSales = 2131230885;
			
			public const int CatalogImageCellLayoutContainer = 2131230886;
			
			public const int CatalogImageCellLayoutDefaultUoM = 2131230887;
			
			public const int CatalogImageCellLayoutHistory1 = 2131230888;
			
			public const int CatalogImageCellLayoutHistory2 = 2131230889;
			
			public const int CatalogImageCellLayoutListPrice = 2131230890;
			
			public const int CatalogImageCellLayoutMoreHide = 2131230891;
			
			public const int CatalogImageCellLayoutOnHand = 2131230892;
			
			public const int CatalogImageCellLayoutOnPO = 2131230893;
			
			public const int CatalogImageCellLayoutProductImage = 2131230894;
			
			public const int CatalogImageCellLayoutProductName = 2131230895;
			
			public const int CatalogImageCellLayoutRestHistory = 2131230896;
			
			public const int CatalogImageCellLayoutSpace = 2131230897;
			
			public const int CatalogImageCellLayoutTotal = 2131230898;
			
			public const int CatalogImageCellList = 2131230899;
			
			public const int CatalogInc = 2131230900;
			
			public const int CatalogLabe2 = 2131230901;
			
			public const int CatalogLabel1 = 2131230902;
			
			public const int CatalogLabel3 = 2131230903;
			
			public const int CatalogLayout = 2131230904;
			
			public const int CatalogNotPreviuslyOrdered = 2131230905;
			
			public const int CatalogOH = 2131230906;
			
			public const int CatalogPrice = 2131230907;
			
			public const int CatalogProduct = 2131230908;
			
			public const int CatalogProductImage = 2131230909;
			
			public const int CatalogQty = 2131230910;
			
			public const int CatalogText = 2131230911;
			
			public const int CatalogType = 2131230912;
			
			public const int CatalogUoM = 2131230913;
			
			public const int CategoriesActivityList = 2131230914;
			
			public const int CategoryButton = 2131230915;
			
			public const int CategoryName = 2131230916;
			
			public const int cellDelete = 2131231970;
			
			public const int center = 2131231971;
			
			public const int center_horizontal = 2131231972;
			
			public const int center_vertical = 2131231973;
			
			public const int changepassworddialogcurrent = 2131231974;
			
			public const int changepassworddialognew1 = 2131231975;
			
			public const int changepassworddialognew2 = 2131231976;
			
			/// <summary>
			/// checkbox holds 2131231979 and checkBox1 holds 2131231977. 'B' and 'D' sort before
			/// 'b', so checkBox1 and checkDigitImg (2131231978) precede checkbox even though
			/// checkbox is declared first.
			/// </summary>
			public const int checkbox = 2131231979;
			
			public const int checkBox1 = 2131231977;
			
			public const int checkDigitImg = 2131231978;
			
			public const int CheckInventoryActivityLayoutPrintButton = 2131230917;
			
			public const int CheckInventoryActivityLayoutProductList = 2131230918;
			
			public const int CheckInventoryActivityLayoutSaveButton = 2131230919;
			
			public const int CheckInventoryCellLayoutAddQty = 2131230920;
			
			public const int CheckInventoryCellLayoutName = 2131230921;
			
			public const int CheckInventoryCellLayoutOnHand = 2131230922;
			
			public const int CheckInventoryCellLayoutQty = 2131230923;
			
			/// <summary>
			/// Digit suffixes sort as text, not as numbers. Filler, Filler1, Filler12 and Filler2
			/// take 2131230924, 2131230925, 2131230926 and 2131230927 in that order, so Filler12
			/// falls between Filler1 and Filler2.
			/// </summary>
			public const int CheckInventoryCellPreviousFiller = 2131230924;
			
			public const int CheckInventoryCellPreviousFiller1 = 2131230925;
			
			public const int CheckInventoryCellPreviousFiller12 = 2131230926;
			
			public const int CheckInventoryCellPreviousFiller2 = 2131230927;
			
			public const int chronometer = 2131231980;
			
			/// <summary>
			/// Named as it stands. CI (2131230835) is a prefix of CINV (2131230836), and both sort
			/// before CTRL (2131230837) because 'I' &lt; 'T'.
			/// </summary>
			public const int CI = 2131230835;
			
			public const int CINV = 2131230836;
			
			public const int clear_label = 2131231981;
			
			public const int ClientDailyPLHistoryCellCounted = 2131230928;
			
			public const int ClientDailyPLHistoryCellCountedLabel = 2131230929;
			
			public const int ClientDailyPLHistoryCellCredit = 2131230930;
			
			public const int ClientDailyPLHistoryCellCreditLabel = 2131230931;
			
			public const int ClientDailyPLHistoryCellDate = 2131230932;
			
			public const int ClientDailyPLHistoryCellDateLabel = 2131230933;
			
			public const int ClientDailyPLHistoryCellNewPar = 2131230934;
			
			public const int ClientDailyPLHistoryCellNewParLabel = 2131230935;
			
			public const int ClientDailyPLHistoryCellOldPar = 2131230936;
			
			public const int ClientDailyPLHistoryCellOldParLabel = 2131230937;
			
			public const int ClientDailyPLHistoryCellSold = 2131230938;
			
			public const int ClientDailyPLHistoryCellSoldLabel = 2131230939;
			
			public const int ClientDailyPLHistoryClientLabel = 2131230940;
			
			public const int ClientDailyPLHistoryClientName = 2131230941;
			
			public const int ClientDailyPLHistoryDayOfWeek = 2131230942;
			
			public const int ClientDailyPLHistoryDayOfWeekLabel = 2131230943;
			
			public const int ClientDailyPLHistoryDoneButton = 2131230944;
			
			public const int ClientDailyPLHistoryEditLayout = 2131230945;
			
			public const int ClientDailyPLHistoryList = 2131230946;
			
			public const int ClientDailyPLHistoryProdDetails = 2131230947;
			
			public const int ClientDailyPLHistoryProduct = 2131230948;
			
			public const int ClientDetailsActivityLayoutClientDetails = 2131230949;
			
			public const int ClientDetailsActivityLayoutInvoices = 2131230950;
			
			public const int ClientDetailsActivityLayoutInvoicesHeader = 2131230951;
			
			public const int ClientDetailsActivityLayoutOrdersHeader = 2131230952;
			
			public const int ClientDetailsActivityLayoutOrdersList = 2131230953;
			
			public const int ClientDetailsCellImage = 2131230954;
			
			public const int ClientDetailsCellText = 2131230955;
			
			public const int ClientDetailsInvoiceLayout = 2131230956;
			
			/// <summary>
			/// The clientDetailsMenu constants are lowercase-initial and run from 2131231982 to
			/// 2131232016. A switch over a selected menu item's ID can list them as case labels.
			/// </summary>
			public const int clientDetailsMenuAssetTracking = 2131231982;
			
			public const int clientDetailsMenuAttachPhoto = 2131231983;
			
			public const int clientDetailsMenuBatchCreate = 2131231984;
			
			public const int clientDetailsMenuBill = 2131231985;
			
			public const int clientDetailsMenuConsignment = 2131231986;
			
			public const int clientDetailsMenuCountConsignment = 2131231987;
			
			public const int clientDetailsMenuCredit = 2131231988;
			
			public const int clientDetailsMenuEditClient = 2131231989;
			
			public const int clientDetailsMenuGenerateProjection = 2131231990;
			
			public const int clientDetailsMenuLoadOrder = 2131231991;
			
			public const int clientDetailsMenuLocateClient = 2131231992;
			
			public const int clientDetailsMenuManageDepartments = 2131231993;
			
			public const int clientDetailsMenuNoService = 2131231994;
			
			public const int clientDetailsMenuNote = 2131231995;
			
			public const int clientDetailsMenuOrder = 2131231996;
			
			/// <summary>
			/// ParLevel is declared before PLinvoice, but PLinvoice holds 2131231997 and ParLevel
			/// holds 2131231998, because 'L' (0x4C) &lt; 'a' (0x61).
			/// </summary>
			public const int clientDetailsMenuParLevel = 2131231998;
			
			public const int clientDetailsMenuPayment = 2131231999;
			
			public const int clientDetailsMenuPLinvoice = 2131231997;
			
			public const int clientDetailsMenuPresaleBatchCreate = 2131232000;
			
			public const int clientDetailsMenuPresaleConsignment = 2131232001;
			
			public const int clientDetailsMenuPresaleConsignmentPar = 2131232002;
			
			public const int clientDetailsMenuPresaleCredit = 2131232003;
			
			public const int clientDetailsMenuPresaleNoService = 2131232004;
			
			public const int clientDetailsMenuPresaleNote = 2131232005;
			
			public const int clientDetailsMenuPresaleOrder = 2131232006;
			
			public const int clientDetailsMenuPresaleQuote = 2131232007;
			
			public const int clientDetailsMenuPrintDelivery = 2131232008;
			
			public const int clientDetailsMenuPrintStatement = 2131232009;
			
			public const int clientDetailsMenuReturn = 2131232010;
			
			public const int clientDetailsMenuSample = 2131232011;
			
			public const int clientDetailsMenuScanBasedTrading = 2131232012;
			
			public const int clientDetailsMenuSharePdf = 2131232013;
			
			public const int clientDetailsMenuSurvey = 2131232014;
			
			public const int clientDetailsMenuViewPdf = 2131232015;
			
			public const int clientDetailsSelfServiceInv = 2131232016;
			
			/// <summary>
			/// The only uppercase ClientDetails name among lowercase neighbours. It holds
			/// 2131230957, far below clientDetailsMenuViewPdf's 2131232015 listed above it.
			/// </summary>
			public const int ClientDetailsTransactionsLayout = 2131230957;
			
			/// <summary>
			/// Within clientfragmentcellicon the suffixes Addr, Number, icon and name take
			/// 2131232022, 2131232023, 2131232024 and 2131232025. The two uppercase suffixes come
			/// first, although Number is declared last.
			/// </summary>
			public const int clientfragmentcelliconAddr = 2131232022;
			
			public const int clientfragmentcelliconicon = 2131232024;
			
			public const int clientfragmentcelliconname = 2131232025;
			
			public const int clientfragmentcelliconNumber = 2131232023;
			
			public const int clientfragmentcellnoiconname = 2131232026;
			
			/// <summary>
			/// clientInvoicesCell (2131232017 to 2131232020) precedes clientName (2131232021),
			/// which precedes clientfragment (2131232022 onward). The character after "client"
			/// decides the order: 'I' &lt; 'N' &lt; 'f'.
			/// </summary>
			public const int clientInvoicesCellDate = 2131232017;
			
			public const int clientInvoicesCellInvoice = 2131232018;
			
			public const int clientInvoicesCellOpen = 2131232019;
			
			public const int clientInvoicesCellTotal = 2131232020;
			
			/// <summary>
			/// ClientName (2131230958) and clientName (2131232021) differ only in case. Each refers
			/// to a separate view ID, and the wrong one finds nothing in a layout that carries only
			/// the other.
			/// </summary>
			public const int ClientName = 2131230958;
			
			public const int clientName = 2131232021;
			
			/// <summary>
			/// clientsFragmentLayoutClients, 2131232027, comes after every clientfragment name
			/// because 's' &gt; 'f'.
			/// </summary>
			public const int clientsFragmentLayoutClients = 2131232027;
			
			public const int clientsFragmentLayoutSearch = 2131232028;
			
			public const int clientsFragmentLayoutViewSelectDay = 2131232029;
			
			public const int clientsFragmentLayoutViewSelector = 2131232030;
			
			public const int clip_horizontal = 2131232031;
			
			public const int clip_vertical = 2131232032;
			
			/// <summary>
			/// Code through Code4 take five consecutive values, 2131230959 to 2131230963. Cold
			/// through Cold4 continue at 2131230964, since "Code4" &lt; "Cold". The same
			/// five-in-a-row pattern appears for Empty, Full, Name and Total.
			/// </summary>
			public const int Code = 2131230959;
			
			public const int Code1 = 2131230960;
			
			public const int Code2 = 2131230961;
			
			public const int Code3 = 2131230962;
			
			public const int Code4 = 2131230963;
			
			public const int Cold = 2131230964;
			
			public const int Cold1 = 2131230965;
			
			public const int Cold2 = 2131230966;
			
			public const int Cold3 = 2131230967;
			
			public const int Cold4 = 2131230968;
			
			public const int collapseActionView = 2131232033;
			
			/// <summary>
			/// Comment (2131230969), CommentET (2131230970) and CommentEt (2131230971) are three
			/// distinct constants. CommentET sorts first because 'T' (0x54) &lt; 't' (0x74).
			/// </summary>
			public const int Comment = 2131230969;
			
			public const int CommentET = 2131230970;
			
			public const int CommentEt = 2131230971;
			
			public const int CommentLayout = 2131230972;
			
			public const int CommentTv = 2131230973;
			
			public const int CommissionReportExcludeTaxes = 2131230974;
			
			public const int CommissionReportFromDate = 2131230975;
			
			public const int CommissionReportShowDetails = 2131230976;
			
			public const int CommissionReportToDate = 2131230977;
			
			public const int CommissionReportUseCOGS = 2131230978;
			
			public const int Completed = 2131230979;
			
			public const int ConfigurationLayoutAdd = 2131230980;
			
			public const int ConfigurationLayoutClear = 2131230981;
			
			/// <summary>
			/// ConfigurationLayoutCurrentSSID holds 2131230982, and the separate
			/// ConfigurationLayoutSSID holds 2131230993. SSID lands between RestoreData
			/// (2131230992) and Scanner (2131230994) because 'S' &lt; 'c' at the second letter.
			/// </summary>
			public const int ConfigurationLayoutCurrentSSID = 2131230982;
			
			public const int ConfigurationLayoutDeviceId = 2131230983;
			
			public const int ConfigurationLayoutExportData = 2131230984;
			
			public const int ConfigurationLayoutInternetServer = 2131230985;
			
			public const int ConfigurationLayoutLanServer = 2131230986;
			
			public const int ConfigurationLayoutNextOrderId = 2131230987;
			
			public const int ConfigurationLayoutPassword = 2131230988;
			
			public const int ConfigurationLayoutPickLogo = 2131230989;
			
			public const int ConfigurationLayoutPort = 2131230990;
			
			public const int ConfigurationLayoutResetPassword = 2131230991;
			
			public const int ConfigurationLayoutRestoreData = 2131230992;
			
			public const int ConfigurationLayoutScanner = 2131230994;
			
			public const int ConfigurationLayoutSeeLog = 2131230995;
			
			public const int ConfigurationLayoutSeeLogFile = 2131230996;
			
			public const int ConfigurationLayoutSelectLogo = 2131230997;
			
			public const int ConfigurationLayoutSendLog = 2131230998;
			
			public const int ConfigurationLayoutSendLogFile = 2131230999;
			
			public const int ConfigurationLayoutSetupPrinter = 2131231000;
			
			public const int ConfigurationLayoutSetupScanner = 2131231001;
			
			public const int ConfigurationLayoutSSID = 2131230993;
			
			/// <summary>
			/// ConfigurationLayouttableLayout1 (2131231006) comes after
			/// ConfigurationLayoutWeeksOfHistory (2131231005), because lowercase 't' follows every
			/// uppercase letter.
			/// </summary>
			public const int ConfigurationLayouttableLayout1 = 2131231006;
			
			public const int ConfigurationLayouttableRow1 = 2131231007;
			
			/// <summary>
			/// ConfigurationLayouttableRow10 through Row18 take 2131231008 to 2131231016, between
			/// Row1 (2131231007) and Row2 (2131231017). The row digits are compared as text.
			/// </summary>
			public const int ConfigurationLayouttableRow10 = 2131231008;
			
			public const int ConfigurationLayouttableRow11 = 2131231009;
			
			public const int ConfigurationLayouttableRow12 = 2131231010;
			
			public const int ConfigurationLayouttableRow13 = 2131231011;
			
			public const int ConfigurationLayouttableRow14 = 2131231012;
			
			public const int ConfigurationLayouttableRow15 = 2131231013;
			
			public const int ConfigurationLayouttableRow16 = 2131231014;
			
			public const int ConfigurationLayouttableRow17 = 2131231015;
			
			public const int ConfigurationLayouttableRow18 = 2131231016;
			
			public const int ConfigurationLayouttableRow2 = 2131231017;
			
			public const int ConfigurationLayouttableRow3 = 2131231018;
			
			public const int ConfigurationLayouttableRow4 = 2131231019;
			
			public const int ConfigurationLayouttableRow5 = 2131231020;
			
			public const int ConfigurationLayouttableRow6 = 2131231021;
			
			public const int ConfigurationLayouttableRow7 = 2131231022;
			
			public const int ConfigurationLayouttableRow8 = 2131231023;
			
			public const int ConfigurationLayouttableRow9 = 2131231024;
			
			public const int ConfigurationLayouttextView10 = 2131231025;
			
			public const int ConfigurationLayouttextView12 = 2131231026;
			
			public const int ConfigurationLayouttextView13 = 2131231027;
			
			public const int ConfigurationLayouttextView14 = 2131231028;
			
			public const int ConfigurationLayouttextView15 = 2131231029;
			
			public const int ConfigurationLayouttextView18 = 2131231030;
			
			/// <summary>
			/// textView180 (2131231031) comes right after textView18 (2131231030) and before
			/// textView20 (2131231032). Likewise textView223 at 2131231035 follows textView22 at
			/// 2131231034.
			/// </summary>
			public const int ConfigurationLayouttextView180 = 2131231031;
			
			public const int ConfigurationLayouttextView20 = 2131231032;
			
			public const int ConfigurationLayouttextView21 = 2131231033;
			
			public const int ConfigurationLayouttextView22 = 2131231034;
			
			public const int ConfigurationLayouttextView223 = 2131231035;
			
			public const int ConfigurationLayouttextView224 = 2131231036;
			
			/// <summary>
			/// The ConfigurationLayout constants with uppercase suffixes end with WeeksOfHistory at
			/// 2131231005. The ones with lowercase suffixes, tableLayout1 onward, follow from
			/// 2131231006.
			/// </summary>
			public const int ConfigurationLayoutVendorId = 2131231002;
			
			public const int ConfigurationLayoutVendorName = 2131231003;
			
			public const int ConfigurationLayoutVersion = 2131231004;
			
			public const int ConfigurationLayoutWeeksOfHistory = 2131231005;
			
			/// <summary>
			/// configurationMenuSave (2131232034) shares its prefix with the ConfigurationLayout
			/// constants but starts lowercase, so it sits over a thousand values away from them.
			/// </summary>
			public const int configurationMenuSave = 2131232034;
			
			public const int ConnectingLayout = 2131231037;
			
			/// <summary>
			/// ConsAdjCellLayout (2131231038 to 2131231040) precedes ConsAdjustmentLayout
			/// (2131231041 onward) because "ConsAdjC" &lt; "ConsAdju".
			/// </summary>
			public const int ConsAdjCellLayoutLabel = 2131231038;
			
			public const int ConsAdjCellLayoutMO = 2131231039;
			
			public const int ConsAdjCellLayoutWarranty = 2131231040;
			
			public const int ConsAdjustmentLayout = 2131231041;
			
			public const int ConsAdjustmentLayout1 = 2131231042;
			
			public const int ConsAdjustmentLayout2 = 2131231043;
			
			public const int ConsAdjustmentLayoutAdjQty = 2131231044;
			
			public const int ConsAdjustmentLayoutAdjQtyLabel = 2131231045;
			
			public const int ConsAdjustmentLayoutAdjTime = 2131231046;
			
			public const int ConsAdjustmentLayoutDone = 2131231047;
			
			public const int ConsAdjustmentLayoutList = 2131231048;
			
			public const int ConsAdjustmentLayoutProductName = 2131231049;
			
			/// <summary>
			/// Named as it stands, without the 'n'. It holds 2131231050, one below
			/// ConsignmentLotAddNew (2131231051), because "Consigm" &lt; "Consign".
			/// </summary>
			public const int ConsigmentLotSaveButton = 2131231050;
			
			/// <summary>
			/// consignmentcellCounted holds 2131232050. The lowercase-suffixed
			/// consignmentcellcountedLabel holds 2131232065, after consignmentcellSoldFrom
			/// (2131232064), because 'c' sorts after every uppercase suffix.
			/// </summary>
			public const int consignmentcellCounted = 2131232050;
			
			public const int consignmentcellcountedLabel = 2131232065;
			
			public const int consignmentcellCreditButton = 2131232051;
			
			public const int consignmentcelllabel2 = 2131232067;
			
			public const int consignmentcelllabel5 = 2131232068;
			
			public const int consignmentcelllabelDeliv = 2131232069;
			
			public const int consignmentcelllabelSold = 2131232070;
			
			/// <summary>
			/// Named as it stands. consignmentcellLeyout1 and consignmentcellLeyout2 are 2131232052
			/// and 2131232053.
			/// </summary>
			public const int consignmentcellLeyout1 = 2131232052;
			
			public const int consignmentcellLeyout2 = 2131232053;
			
			public const int consignmentcelllOnHand = 2131232066;
			
			public const int consignmentcellMore = 2131232054;
			
			public const int consignmentcellNewconLabel = 2131232056;
			
			public const int consignmentcellNewCons = 2131232055;
			
			public const int consignmentcellOldCons = 2131232057;
			
			public const int consignmentcellOldPrice = 2131232058;
			
			public const int consignmentcellPickFromTruck = 2131232059;
			
			public const int consignmentcellPrice = 2131232060;
			
			public const int consignmentcellProductName = 2131232061;
			
			public const int consignmentcellSold = 2131232062;
			
			public const int consignmentcellSoldButton = 2131232063;
			
			public const int consignmentcellSoldFrom = 2131232064;
			
			public const int ConsignmentLotAddNew = 2131231051;
			
			public const int ConsignmentLotComment = 2131231052;
			
			public const int ConsignmentLotCountedLabel = 2131231053;
			
			public const int ConsignmentLotCountedText = 2131231054;
			
			public const int ConsignmentLotDeliveryLabel = 2131231055;
			
			public const int ConsignmentLotDeliveryText = 2131231056;
			
			public const int ConsignmentLotRowEditButton = 2131231057;
			
			public const int ConsignmentLotRowLot = 2131231058;
			
			public const int ConsignmentLotRowQty = 2131231059;
			
			public const int ConsignmentLotRows = 2131231060;
			
			/// <summary>
			/// The consignmentMenu constants (2131232035 to 2131232049) come before every
			/// consignmentcell constant (from 2131232050) because 'M' &lt; 'c' after "consignment".
			/// </summary>
			public const int consignmentMenuComments = 2131232035;
			
			public const int consignmentMenuDeleteOrder = 2131232036;
			
			public const int consignmentMenuDiscount = 2131232037;
			
			public const int consignmentMenuEmail = 2131232038;
			
			public const int consignmentMenuFilter = 2131232039;
			
			public const int consignmentMenuOffers = 2131232040;
			
			public const int consignmentMenuPayment = 2131232041;
			
			public const int consignmentMenuPrintContract = 2131232042;
			
			public const int consignmentMenuReset = 2131232043;
			
			public const int consignmentMenuSendOrder = 2131232044;
			
			public const int consignmentMenuSetPO = 2131232045;
			
			public const int consignmentMenuSetToZero = 2131232046;
			
			public const int consignmentMenuSharePdf = 2131232047;
			
			public const int consignmentMenuSignature = 2131232048;
			
			public const int consignmentMenuViewPdf = 2131232049;
			
			/// <summary>
			/// Named as it stands. The ConsignmentOrderctivityLayout group starts at 2131231062,
			/// after ConsignmentOrderLayoutProductDraggableList at 2131231061, since 'L' &lt; 'c'
			/// after "ConsignmentOrder".
			/// </summary>
			public const int ConsignmentOrderctivityLayoutAddSales = 2131231062;
			
			public const int ConsignmentOrderctivityLayoutAdjustment = 2131231063;
			
			public const int ConsignmentOrderctivityLayoutBoxQty = 2131231064;
			
			public const int ConsignmentOrderctivityLayoutClientName = 2131231065;
			
			public const int ConsignmentOrderctivityLayoutCrazyLayout = 2131231066;
			
			public const int ConsignmentOrderctivityLayoutDone = 2131231067;
			
			public const int ConsignmentOrderctivityLayoutDynamicButton1 = 2131231068;
			
			public const int ConsignmentOrderctivityLayoutDynamicButton2 = 2131231069;
			
			public const int ConsignmentOrderctivityLayoutDynamicButton3 = 2131231070;
			
			public const int ConsignmentOrderctivityLayoutHidden = 2131231071;
			
			public const int ConsignmentOrderctivityLayoutLinesNumber = 2131231072;
			
			public const int ConsignmentOrderctivityLayoutNotUsedTextbox = 2131231073;
			
			public const int ConsignmentOrderctivityLayoutPrint = 2131231074;
			
			public const int ConsignmentOrderctivityLayoutProd = 2131231075;
			
			public const int ConsignmentOrderctivityLayoutProductList = 2131231076;
			
			public const int ConsignmentOrderctivityLayoutSearch = 2131231077;
			
			public const int ConsignmentOrderctivityLayoutViewCats = 2131231078;
			
			public const int ConsignmentOrderLayoutProductDraggableList = 2131231061;
			
			/// <summary>
			/// container (2131232071), content (2131232072), contentPanel (2131232073),
			/// content_frame (2131232074) and content_frame2 (2131232075) are in ordinal order:
			/// "content" before its extensions, and 'P' &lt; '_'.
			/// </summary>
			public const int container = 2131232071;
			
			public const int content = 2131232072;
			
			public const int contentPanel = 2131232073;
			
			public const int content_frame = 2131232074;
			
			public const int content_frame2 = 2131232075;
			
			public const int coordinator = 2131232076;
			
			/// <summary>
			/// CosignmentLotCountLayout and CosignmentLotDeliveryLayout hold 2131231079 and
			/// 2131231080. They come after all Consignment names because "Cos" &gt; "Con".
			/// </summary>
			public const int CosignmentLotCountLayout = 2131231079;
			
			public const int CosignmentLotDeliveryLayout = 2131231080;
			
			public const int Cost = 2131231081;
			
			public const int CreateInvoiceButton = 2131231082;
			
			/// <summary>
			/// The CreditSectionActivityLayout group fills 2131231083 to 2131231097. Its suffixes
			/// mirror those of the ConsignmentOrderctivityLayout group, but the values are
			/// unrelated, so a shared handler must compare against each group's own constants.
			/// </summary>
			public const int CreditSectionActivityLayoutBoxQty = 2131231083;
			
			public const int CreditSectionActivityLayoutClientName = 2131231084;
			
			public const int CreditSectionActivityLayoutDone = 2131231085;
			
			public const int CreditSectionActivityLayoutDriverText = 2131231086;
			
			public const int CreditSectionActivityLayoutDynamicButton1 = 2131231087;
			
			public const int CreditSectionActivityLayoutDynamicButton2 = 2131231088;
			
			public const int CreditSectionActivityLayoutDynamicButton3 = 2131231089;
			
			public const int CreditSectionActivityLayoutLinesNumber = 2131231090;
			
			public const int CreditSectionActivityLayoutNotUsedTextbox = 2131231091;
			
			public const int CreditSectionActivityLayoutPOText = 2131231092;
			
			public const int CreditSectionActivityLayoutProd = 2131231093;
			
			public const int CreditSectionActivityLayoutProductList = 2131231094;
			
			public const int CreditSectionActivityLayoutSearch = 2131231095;
			
			public const int CreditSectionActivityLayoutSendOrder = 2131231096;
			
			public const int CreditSectionActivityLayoutViewCats = 2131231097;
			
			/// <summary>
			/// CTRL (2131230837) is the third of the capitals-only C names, after CI and CINV and
			/// before CancelButton.
			/// </summary>
			public const int CTRL = 2131230837;
			
			public const int CurrentInv = 2131231098;
			
			public const int CurrentInvTotal = 2131231099;
			
			public const int CurrentOHValue = 2131231100;
			
			/// <summary>
			/// custom (2131232077) and customPanel (2131232078) are adjacent because the shorter
			/// name is a prefix of the longer.
			/// </summary>
			public const int custom = 2131232077;
			
			public const int CustomerAddress = 2131231101;
			
			public const int CustomerName = 2131231102;
			
			public const int CustomerOrderType = 2131231103;
			
			public const int CustomerTextView = 2131231104;
			
			public const int customPanel = 2131232078;
			
			public const int CycleCountCellLot = 2131231105;
			
			public const int CycleCountCellProductName = 2131231106;
			
			public const int CycleCountCellQty = 2131231107;
			
			public const int CycleCountCellUoM = 2131231108;
			
			/// <summary>
			/// cycleCountDeleteDocument (2131232079) and cycleCountSubmit (2131232080) are
			/// lowercase counterparts to the uppercase CycleCount constants at 2131231105 to
			/// 2131231113. The two sets do not overlap.
			/// </summary>
			public const int cycleCountDeleteDocument = 2131232079;
			
			public const int CycleCountFilterButton = 2131231109;
			
			public const int CycleCountList = 2131231110;
			
			public const int CycleCountPrintButton = 2131231111;
			
			public const int CycleCountSaveButton = 2131231112;
			
			public const int cycleCountSubmit = 2131232080;
			
			public const int CycleCountTotalLines = 2131231113;
			
			public const int dailyParLevelAdjustmentItem = 2131232081;
			
			public const int dailyParLevelComments = 2131232082;
			
			public const int dailyParLevelEmail = 2131232083;
			
			public const int dailyParLevelHiddenItem = 2131232084;
			
			public const int dailyParLevelPayment = 2131232085;
			
			public const int dailyParLevelVoidAndClone = 2131232086;
			
			public const int dark = 2131232087;
			
			/// <summary>
			/// date1 to date3 (2131232088 to 2131232090) and dateLayout (2131232091) are lowercase.
			/// DateButton is uppercase and holds 2131231114.
			/// </summary>
			public const int date1 = 2131232088;
			
			public const int date2 = 2131232089;
			
			public const int date3 = 2131232090;
			
			public const int DateButton = 2131231114;
			
			public const int dateLayout = 2131232091;
			
			public const int DayOfWeekSpinner = 2131231115;
			
			public const int decor_content_parent = 2131232092;
			
			public const int default_activity_button = 2131232093;
			
			public const int DeleteAll = 2131231116;
			
			public const int DeleteButton = 2131231117;
			
			/// <summary>
			/// DelivCheckingLineCB (2131231118) and DelivCheckingLineText (2131231119) come before
			/// DeliveryCheckingListView (2131231120) because 'C' &lt; 'e' after "Deliv".
			/// </summary>
			public const int DelivCheckingLineCB = 2131231118;
			
			public const int DelivCheckingLineText = 2131231119;
			
			public const int DeliveryCheckingListView = 2131231120;
			
			public const int DeliveryCheckingOrdered = 2131231121;
			
			public const int DeliveryCheckingProdDet = 2131231122;
			
			public const int DeliveryCheckingProdName = 2131231123;
			
			public const int DeliveryCheckingQty = 2131231124;
			
			public const int DeliveryCheckingSave = 2131231125;
			
			public const int design_bottom_sheet = 2131232094;
			
			public const int design_menu_item_action_area = 2131232095;
			
			public const int design_menu_item_action_area_stub = 2131232096;
			
			public const int design_menu_item_text = 2131232097;
			
			public const int design_navigation_view = 2131232098;
			
			public const int DetailList = 2131231126;
			
			public const int detailsactivityRetailPrice = 2131232099;
			
			public const int DetailsLayout = 2131231127;
			
			public const int DetailsList = 2131231128;
			
			/// <summary>
			/// Named as it stands, at 2131232100.
			/// </summary>
			public const int devider = 2131232100;
			
			public const int disableHome = 2131232101;
			
			public const int Discount = 2131231129;
			
			public const int DiscountPerLineLayoutAmount = 2131231130;
			
			public const int DiscountPerLineLayoutAmountQty = 2131231131;
			
			public const int DiscountPerLineLayoutPercentage = 2131231132;
			
			public const int DiscountPerLineLayoutPercentageAmount = 2131231133;
			
			public const int DiscountPerLineLayoutPercentageQty = 2131231134;
			
			public const int displayPercent = 2131232102;
			
			public const int DoneButton = 2131231135;
			
			public const int Driver = 2131231136;
			
			public const int DriverButton = 2131231137;
			
			public const int DumpButton = 2131231138;
			
			/// <summary>
			/// dumplogfileTextview (2131232103) precedes dumplogfilesendbutton (2131232104) because
			/// 'T' &lt; 's', though the declaration order is reversed.
			/// </summary>
			public const int dumplogfilesendbutton = 2131232104;
			
			public const int dumplogfileTextview = 2131232103;
			
			public const int editText1 = 2131232105;
			
			public const int editTextDialogUserInput = 2131232106;
			
			public const int edit_query = 2131232107;
			
			/// <summary>
			/// Empty through Empty4 are 2131231139 to 2131231143, one consecutive block like Code
			/// and Cold.
			/// </summary>
			public const int Empty = 2131231139;
			
			public const int Empty1 = 2131231140;
			
			public const int Empty2 = 2131231141;
			
			public const int Empty3 = 2131231142;
			
			public const int Empty4 = 2131231143;
			
			/// <summary>
			/// end holds 2131232108. end_padder (2131232109) and endofdayactivityconfigurationmenu
			/// (2131232110) follow, because '_' &lt; 'o'. end_padder appears much lower in this
			/// list.
			/// </summary>
			public const int end = 2131232108;
			
			public const int EndInventoryactivityLayoutDoneButton = 2131231144;
			
			public const int EndInventoryactivityLayoutProductList = 2131231145;
			
			public const int EndInventoryactivityLayoutSaveButton = 2131231146;
			
			public const int EndInventoryactivityLayoutSearchButton = 2131231147;
			
			public const int EndInventoryactivityLayoutValidateButton = 2131231148;
			
			public const int EndInventoryactivityLayoutWhatToViewButton = 2131231149;
			
			public const int endofdayactivityconfigurationmenu = 2131232110;
			
			public const int endofdayactivitysyncdatamenu = 2131232111;
			
			/// <summary>
			/// Named as they stand. EndOfDaylayouCycleCount (2131231150),
			/// EndOfDaylayousRouteReturns (2131231152) and EndOfDaylayoutClockOut (2131231153) sort
			/// by the letter after "layou": 'C' &lt; 's' &lt; 't'.
			/// </summary>
			public const int EndOfDaylayouCycleCount = 2131231150;
			
			public const int EndOfDaylayouEndInventory = 2131231151;
			
			public const int EndOfDaylayousRouteReturns = 2131231152;
			
			public const int EndOfDaylayoutClockOut = 2131231153;
			
			public const int EndOfDaylayoutCreditReport = 2131231154;
			
			public const int EndOfDaylayoutEndOfDay = 2131231155;
			
			public const int EndOfDaylayoutLoadOrder = 2131231156;
			
			public const int EndOfDaylayoutSetParLevel = 2131231157;
			
			public const int end_padder = 2131232109;
			
			public const int enterAddressLayout = 2131232112;
			
			public const int enterAlways = 2131232113;
			
			public const int enterAlwaysCollapsed = 2131232114;
			
			public const int exitUntilCollapsed = 2131232115;
			
			/// <summary>
			/// Exp (2131231158), ExpLayout (2131231159), ExpirationDate (2131231160) and
			/// ExpirationLayout (2131231161) are numbered in that order. ExpLayout comes before
			/// Expiration because 'L' &lt; 'i'.
			/// </summary>
			public const int Exp = 2131231158;
			
			/// <summary>
			/// expanded_menu holds 2131232117 and expand_activities_button holds 2131232116. '_'
			/// (0x5F) &lt; 'e' (0x65), so the one declared second has the smaller value.
			/// </summary>
			public const int expanded_menu = 2131232117;
			
			public const int expand_activities_button = 2131232116;
			
			public const int ExpirationDate = 2131231160;
			
			public const int ExpirationLayout = 2131231161;
			
			public const int ExpLayout = 2131231159;
			
			public const int ExtraFields = 2131231162;
			
			public const int ExtraLayout = 2131231163;
			
			/// <summary>
			/// fill (2131232118), fill_horizontal (2131232119), fill_vertical (2131232120) and
			/// filled (2131232121) follow ordinal order, with '_' before 'e'.
			/// </summary>
			public const int fill = 2131232118;
			
			public const int filled = 2131232121;
			
			public const int fill_horizontal = 2131232119;
			
			public const int fill_vertical = 2131232120;
			
			public const int Filter = 2131231165;
			
			public const int FilterButton = 2131231166;
			
			public const int finalizeactivitylayoutDone = 2131232122;
			
			public const int finalizeactivitylayoutPayment = 2131232123;
			
			public const int finalizeactivitylayoutPrint = 2131232124;
			
			public const int finalizeactivitylayoutSendByEmail = 2131232125;
			
			public const int finalizeactivitylayoutSignature = 2131232126;
			
			public const int finishButton = 2131232127;
			
			/// <summary>
			/// fixed is a reserved C# keyword, so the name is valid only with @. Callers must write
			/// Resource.Id.@fixed to reach 2131232128.
			/// </summary>
			public const int @fixed = 2131232128;
			
			public const int forever = 2131232129;
			
			public const int fragmentContainer = 2131232130;
			
			public const int FreeItem = 2131231167;
			
			/// <summary>
			/// from1To30 (2131232131) precedes from31to60 (2131232132) by the first digit, '1' &lt;
			/// '3'. from61to90 is 2131232134.
			/// </summary>
			public const int from1To30 = 2131232131;
			
			public const int from31to60 = 2131232132;
			
			public const int from3sd1sdsfdto601 = 2131232133;
			
			public const int from61to90 = 2131232134;
			
			/// <summary>
			/// Full through Full4 are 2131231168 to 2131231172. FullProductListActivityList follows
			/// at 2131231173.
			/// </summary>
			public const int Full = 2131231168;
			
			public const int Full1 = 2131231169;
			
			public const int Full2 = 2131231170;
			
			public const int Full3 = 2131231171;
			
			public const int Full4 = 2131231172;
			
			public const int FullProductListActivityList = 2131231173;
			
			public const int FullProductListActivitySearch = 2131231174;
			
			/// <summary>
			/// FullTemplateCellBillDumpsLayout (2131231175) comes before
			/// FullTemplateCellBillLayoutBill (2131231176) because 'D' &lt; 'L' after "Bill".
			/// </summary>
			public const int FullTemplateCellBillDumpsLayout = 2131231175;
			
			public const int FullTemplateCellBillLayoutBill = 2131231176;
			
			public const int FullTemplateCellBillLayoutDumps = 2131231177;
			
			public const int FullTemplateCellBillLayoutOnHand = 2131231178;
			
			public const int FullTemplateCellBillLayoutPrice = 2131231179;
			
			public const int FullTemplateCellBillLayoutProdName = 2131231180;
			
			public const int FullTemplateCellBillLayoutReturns = 2131231181;
			
			public const int FullTemplateCellBillQtyLayout = 2131231182;
			
			public const int FullTemplateCellBillReturnsLayout = 2131231183;
			
			public const int FullTemplateCellCountedLayout = 2131231184;
			
			public const int FullTemplateCellDumpsLayout = 2131231185;
			
			public const int FullTemplateCellLabelsLayout = 2131231186;
			
			public const int FullTemplateCellLabelsLayout2 = 2131231187;
			
			public const int FullTemplateCellLayoutCounted = 2131231188;
			
			public const int FullTemplateCellLayoutCountedLabel = 2131231189;
			
			public const int FullTemplateCellLayoutDate1 = 2131231190;
			
			public const int FullTemplateCellLayoutDate2 = 2131231191;
			
			public const int FullTemplateCellLayoutDate3 = 2131231192;
			
			public const int FullTemplateCellLayoutDate4 = 2131231193;
			
			public const int FullTemplateCellLayoutDumps = 2131231194;
			
			public const int FullTemplateCellLayoutDumpsLabel = 2131231195;
			
			public const int FullTemplateCellLayoutEmptySpace = 2131231196;
			
			public const int FullTemplateCellLayoutLabelSpace = 2131231197;
			
			public const int FullTemplateCellLayoutMore = 2131231198;
			
			public const int FullTemplateCellLayoutNDQLabel = 2131231199;
			
			public const int FullTemplateCellLayoutNDQLayout = 2131231200;
			
			public const int FullTemplateCellLayoutNewQty = 2131231201;
			
			public const int FullTemplateCellLayoutNextDeliveryQty = 2131231202;
			
			public const int FullTemplateCellLayoutOnHand = 2131231203;
			
			public const int FullTemplateCellLayoutPrevious = 2131231204;
			
			public const int FullTemplateCellLayoutPrice = 2131231205;
			
			public const int FullTemplateCellLayoutProdName = 2131231206;
			
			public const int FullTemplateCellLayoutReturns = 2131231207;
			
			public const int FullTemplateCellLayoutReturnsLabel = 2131231208;
			
			public const int FullTemplateCellLayoutSold = 2131231209;
			
			public const int FullTemplateCellLayoutSold1 = 2131231210;
			
			public const int FullTemplateCellLayoutSold2 = 2131231211;
			
			public const int FullTemplateCellLayoutSold3 = 2131231212;
			
			public const int FullTemplateCellLayoutSold4 = 2131231213;
			
			/// <summary>
			/// FullTemplateCellLayoutSoldByCust (2131231214) is a prefix of SoldByCustomerLayout
			/// (2131231215), so it takes the lower value. SoldLabel follows at 2131231216.
			/// </summary>
			public const int FullTemplateCellLayoutSoldByCust = 2131231214;
			
			public const int FullTemplateCellLayoutSoldByCustomerLayout = 2131231215;
			
			public const int FullTemplateCellLayoutSoldLabel = 2131231216;
			
			public const int FullTemplateCellLayoutSuggestedQty = 2131231217;
			
			public const int FullTemplateCellLayoutUoM = 2131231218;
			
			public const int FullTemplateCellPreviousLayout = 2131231219;
			
			public const int FullTemplateCellReturnsLayout = 2131231220;
			
			public const int FullTemplateCellSoldLayout = 2131231221;
			
			public const int FullTemplateLayoutCats = 2131231222;
			
			public const int FullTemplateLayoutClientName = 2131231223;
			
			public const int FullTemplateLayoutDateLayout = 2131231224;
			
			public const int FullTemplateLayoutDetails = 2131231225;
			
			public const int FullTemplateLayoutDiscount = 2131231226;
			
			public const int FullTemplateLayoutDone = 2131231227;
			
			public const int FullTemplateLayoutLines = 2131231228;
			
			public const int FullTemplateLayoutProd = 2131231229;
			
			public const int FullTemplateLayoutSearch = 2131231230;
			
			public const int FullTemplateLayoutSend = 2131231231;
			
			public const int FullTemplateLayoutShipDate = 2131231232;
			
			public const int FullTemplateLayoutSubtotal = 2131231233;
			
			public const int FullTemplateLayoutTax = 2131231234;
			
			public const int FullTemplateLayoutTotal = 2131231235;
			
			public const int FullTemplateLayoutTotalQty = 2131231236;
			
			/// <summary>
			/// FUNCTION holds 2131231164, between ExtraLayout (2131231163) and Filter (2131231165),
			/// because 'U' (0x55) &lt; 'i' (0x69).
			/// </summary>
			public const int FUNCTION = 2131231164;
			
			public const int generalMenuDumpLogFile = 2131232135;
			
			public const int generateButton = 2131232136;
			
			public const int GetInvoiceDetails = 2131231237;
			
			public const int ghost_view = 2131232137;
			
			public const int group_divider = 2131232138;
			
			public const int help = 2131232139;
			
			public const int HistoryListView = 2131231238;
			
			public const int home = 2131232140;
			
			public const int homeAsUp = 2131232141;
			
			/// <summary>
			/// icon (2131232142), icon_group (2131232143) and icon_only (2131232144) sort by the
			/// suffix after the underscore.
			/// </summary>
			public const int icon = 2131232142;
			
			public const int icon_group = 2131232143;
			
			public const int icon_only = 2131232144;
			
			public const int ifRoom = 2131232145;
			
			public const int image = 2131232146;
			
			public const int ImageNameDelete = 2131231239;
			
			public const int ImageNameText = 2131231240;
			
			public const int imageView1 = 2131232147;
			
			public const int imageView2 = 2131232148;
			
			public const int imageView3 = 2131232149;
			
			public const int info = 2131232150;
			
			/// <summary>
			/// InOffer (2131231241), InOrder (2131231242), InStock (2131231243), Ins (2131231244)
			/// and InsLayout (2131231245) are numbered so because 'O' and 'S' sort before 's'.
			/// </summary>
			public const int InOffer = 2131231241;
			
			public const int InOrder = 2131231242;
			
			public const int Ins = 2131231244;
			
			public const int InsLayout = 2131231245;
			
			public const int InStock = 2131231243;
			
			/// <summary>
			/// Inventory (2131231254) comes after every InvFragment name (2131231246 to 2131231253)
			/// because 'F' &lt; 'e' after "Inv".
			/// </summary>
			public const int Inventory = 2131231254;
			
			public const int InventoryMainActivityAcceptLoad = 2131231255;
			
			public const int InventoryMainActivityAcceptLoadLabel = 2131231256;
			
			public const int InventoryMainActivityCheckInventory = 2131231257;
			
			public const int InventoryMainActivityCycleCount = 2131231258;
			
			public const int InventoryMainActivitySetParLevel = 2131231259;
			
			public const int InventoryMainActivityTransferOff = 2131231260;
			
			public const int InventoryMainActivityTransferOn = 2131231261;
			
			public const int InventoryMainActivityViewLoadOrder = 2131231262;
			
			public const int InventoryMainActivityViewPrintInventory = 2131231263;
			
			/// <summary>
			/// Named as it stands. inventorySummanryPrintButton is lowercase at 2131232151, while
			/// InventorySummary is uppercase at 2131231264.
			/// </summary>
			public const int inventorySummanryPrintButton = 2131232151;
			
			public const int InventorySummary = 2131231264;
			
			public const int InvFragmentCellClientInvoiceList = 2131231246;
			
			public const int InvFragmentCellClientName = 2131231247;
			
			public const int InvFragmentSubCellAmount = 2131231248;
			
			public const int InvFragmentSubCellCheckbox = 2131231249;
			
			public const int InvFragmentSubCellInfoLayout = 2131231250;
			
			public const int InvFragmentSubCellInvoiceDate = 2131231251;
			
			public const int InvFragmentSubCellInvoiceNumber = 2131231252;
			
			public const int InvFragmentSubCellOpen = 2131231253;
			
			public const int invoiceDateLabel = 2131232152;
			
			public const int invoiceDetailConvertToInvoice = 2131232153;
			
			public const int invoiceDetailConvertToSales = 2131232154;
			
			public const int invoiceDetailPayment = 2131232155;
			
			public const int invoiceDetailPrint = 2131232156;
			
			public const int InvoiceDetailsActivityLayoutClientName = 2131231265;
			
			public const int InvoiceDetailsActivityLayoutComments = 2131231266;
			
			public const int InvoiceDetailsActivityLayoutDates = 2131231267;
			
			public const int InvoiceDetailsActivityLayoutDetailsList = 2131231268;
			
			public const int InvoiceDetailsActivityLayoutDetailsListHeaderText = 2131231269;
			
			public const int InvoiceDetailsActivityLayoutInvoiceNumber = 2131231270;
			
			public const int InvoiceDetailsActivityLayoutSalesmanName = 2131231271;
			
			public const int InvoiceDetailsActivityLayoutTotal = 2131231272;
			
			public const int InvoiceDetailsCellLayoutPriceLabel = 2131231273;
			
			public const int InvoiceDetailsCellLayoutProductName = 2131231274;
			
			public const int InvoiceDetailsCellLayoutQtyLabel = 2131231275;
			
			public const int InvoiceDetailsCellLayoutTotalLabel = 2131231276;
			
			public const int InvoiceDetailsCellLayoutUoMLabel = 2131231277;
			
			public const int invoiceDetailSendByEmail = 2131232157;
			
			public const int invoiceNumberLabel = 2131232158;
			
			public const int invoicePaymentMenuBack = 2131232159;
			
			public const int InvoiceSectionDateCreated = 2131231278;
			
			public const int InvoiceSectionDateDue = 2131231279;
			
			public const int InvoiceSectionNumber = 2131231280;
			
			public const int InvoiceSectionOpen = 2131231281;
			
			public const int InvoiceSectionTotal = 2131231282;
			
			public const int InvoicesFragmentLayoutListHeader = 2131231283;
			
			/// <summary>
			/// invoicesList (2131232160) follows invoicePaymentMenuBack (2131232159) because 'P'
			/// &lt; 's' after "invoice".
			/// </summary>
			public const int invoicesList = 2131232160;
			
			public const int italic = 2131232161;
			
			public const int ItemsTotal = 2131231284;
			
			public const int item_touch_helper_previous_elevation = 2131232162;
			
			public const int iv_photo = 2131232163;
			
			public const int label1 = 2131232164;
			
			public const int label3 = 2131232165;
			
			public const int label7 = 2131232166;
			
			public const int label8 = 2131232167;
			
			public const int labeled = 2131232168;
			
			public const int largeLabel = 2131232169;
			
			public const int lastCountedLayout = 2131232170;
			
			public const int lastDeliveryLayout = 2131232171;
			
			public const int LastOH = 2131231287;
			
			public const int LastOHLayout = 2131231288;
			
			/// <summary>
			/// Layout1 to Layout4 are 2131231289 to 2131231292. They are unrelated to the lowercase
			/// linearLayout and layout_ names.
			/// </summary>
			public const int Layout1 = 2131231289;
			
			public const int Layout2 = 2131231290;
			
			public const int Layout3 = 2131231291;
			
			public const int Layout4 = 2131231292;
			
			/// <summary>
			/// layout_main (2131232172), layout_main_Menu (2131232173) and layout_root (2131232174)
			/// follow ordinal order. The shorter layout_main precedes its extension.
			/// </summary>
			public const int layout_main = 2131232172;
			
			public const int layout_main_Menu = 2131232173;
			
			public const int layout_root = 2131232174;
			
			/// <summary>
			/// Named as it stands. LD (2131231285) and LSPLayout (2131231286) precede LastOH
			/// (2131231287) because 'D' and 'S' sort before 'a'.
			/// </summary>
			public const int LD = 2131231285;
			
			public const int left = 2131232175;
			
			public const int leftListView = 2131232176;
			
			public const int LeftOH = 2131231293;
			
			public const int light = 2131232177;
			
			public const int line1 = 2131232178;
			
			public const int line3 = 2131232179;
			
			/// <summary>
			/// linearLayout0 (2131232180), linearLayout01 (2131232181), linearLayout1 (2131232182),
			/// linearLayout10 (2131232183) and so on follow text order. linearLayout1233
			/// (2131232186) falls between linearLayout12 (2131232185) and linearLayout13
			/// (2131232187).
			/// </summary>
			public const int linearLayout0 = 2131232180;
			
			public const int linearLayout01 = 2131232181;
			
			public const int linearLayout1 = 2131232182;
			
			public const int linearLayout10 = 2131232183;
			
			public const int linearLayout11 = 2131232184;
			
			public const int linearLayout12 = 2131232185;
			
			public const int linearLayout1233 = 2131232186;
			
			public const int linearLayout13 = 2131232187;
			
			public const int linearLayout14 = 2131232188;
			
			public const int linearLayout15 = 2131232189;
			
			public const int linearLayout16 = 2131232190;
			
			public const int linearLayout2 = 2131232191;
			
			public const int linearLayout3 = 2131232192;
			
			public const int linearLayout32 = 2131232193;
			
			public const int linearLayout39 = 2131232194;
			
			public const int linearLayout4 = 2131232195;
			
			public const int linearLayout44 = 2131232196;
			
			public const int linearLayout45 = 2131232197;
			
			public const int linearLayout5 = 2131232198;
			
			public const int linearLayout6 = 2131232199;
			
			public const int linearLayout7 = 2131232200;
			
			public const int linearLayout8 = 2131232201;
			
			public const int linearLayout9 = 2131232202;
			
			public const int linearLayoutAverageWeight = 2131232203;
			
			public const int linearLayoutLsp = 2131232204;
			
			/// <summary>
			/// Lines (2131231294), ListPriceLayout (2131231295), ListView (2131231296),
			/// LoadOrderMenuEmail (2131231297), LoadOrderMenuSendOrder (2131231298) and Loaded
			/// (2131231299) are ordered with "LoadO" before "Loade".
			/// </summary>
			public const int Lines = 2131231294;
			
			public const int listMode = 2131232205;
			
			public const int ListPriceLayout = 2131231295;
			
			/// <summary>
			/// ListView (2131231296) and listView1 (2131232206) are separate constants in separate
			/// runs.
			/// </summary>
			public const int ListView = 2131231296;
			
			public const int listView1 = 2131232206;
			
			public const int list_item = 2131232207;
			
			public const int Loaded = 2131231299;
			
			/// <summary>
			/// The lowercase loadorderactivityLayout constants (2131232208 to 2131232215) are a
			/// separate set from the uppercase LoadOrderMenu ones.
			/// </summary>
			public const int loadorderactivityLayoutActiveButton = 2131232208;
			
			public const int loadorderactivityLayoutPrintButton = 2131232209;
			
			public const int loadorderactivityLayoutProductList = 2131232210;
			
			public const int loadorderactivityLayoutSaveButton = 2131232211;
			
			public const int loadorderactivityLayoutSearchButton = 2131232212;
			
			public const int loadorderactivityLayoutSendButton = 2131232213;
			
			public const int loadorderactivityLayoutSendEmailButton = 2131232214;
			
			public const int loadorderactivityLayoutSetDateButton = 2131232215;
			
			public const int LoadOrderMenuEmail = 2131231297;
			
			public const int LoadOrderMenuSendOrder = 2131231298;
			
			/// <summary>
			/// LoginConfigPassword (2131231305) follows LoginConfigLayoutSupportContact
			/// (2131231304) because "LoginConfigL" &lt; "LoginConfigP".
			/// </summary>
			public const int LoginConfigLayoutConfigEnter = 2131231300;
			
			public const int LoginConfigLayoutId = 2131231301;
			
			public const int LoginConfigLayoutPort = 2131231302;
			
			public const int LoginConfigLayoutServerAddr = 2131231303;
			
			public const int LoginConfigLayoutSupportContact = 2131231304;
			
			public const int LoginConfigPassword = 2131231305;
			
			public const int LoginFirstLayoutSupportContact = 2131231306;
			
			public const int LoginFirstLayoutUseConfig = 2131231307;
			
			public const int LoginFirstLayoutUseLogin = 2131231308;
			
			public const int LoginLayoutHelp = 2131231309;
			
			public const int LoginLayoutPinCode = 2131231310;
			
			public const int LoginLayoutSignin = 2131231311;
			
			public const int LoginLayoutSupportContact = 2131231312;
			
			public const int LoginLayoutUsername = 2131231313;
			
			/// <summary>
			/// Lot (2131231314), LotExpiration (2131231315) and LotLayout (2131231316) are
			/// consecutive. LSPLayout sits elsewhere, at 2131231286.
			/// </summary>
			public const int Lot = 2131231314;
			
			public const int LotExpiration = 2131231315;
			
			public const int LotLayout = 2131231316;
			
			public const int LSPLayout = 2131231286;
			
			public const int lspTextView = 2131232216;
			
			public const int mainMenuAbout = 2131232218;
			
			public const int mainMenuAcceptLoad = 2131232219;
			
			public const int mainMenuAddClient = 2131232220;
			
			public const int mainMenuClockOut = 2131232221;
			
			public const int mainMenuConfiguration = 2131232222;
			
			public const int mainMenuInventory = 2131232223;
			
			/// <summary>
			/// mainMenUpdateProductsImages holds 2131232217, below mainMenuAbout's 2131232218. 'U'
			/// (0x55) &lt; 'u' (0x75) at the eighth character.
			/// </summary>
			public const int mainMenUpdateProductsImages = 2131232217;
			
			public const int mainMenuProductCatalog = 2131232224;
			
			public const int mainMenuReports = 2131232225;
			
			public const int mainMenuRouteManagement = 2131232226;
			
			public const int mainMenuSendAll = 2131232227;
			
			public const int mainMenuSentOders = 2131232228;
			
			public const int mainMenuSentPayments = 2131232229;
			
			public const int mainMenuShowReports = 2131232230;
			
			public const int mainMenuSignOut = 2131232231;
			
			public const int mainMenuSyncData = 2131232232;
			
			public const int mainMenuViewSentTransactions = 2131232233;
			
			public const int mainTitleLabel = 2131232234;
			
			/// <summary>
			/// ManageDepAddDepartmentButton starts the group at 2131231318. ManageDepartmentList,
			/// declared second, holds 2131231326, after ManageDepSaveButton (2131231325), because
			/// 'S' &lt; 'a' after "ManageDep".
			/// </summary>
			public const int ManageDepAddDepartmentButton = 2131231318;
			
			public const int ManageDepartmentList = 2131231326;
			
			public const int ManageDepCellDepartmentName = 2131231319;
			
			public const int ManageDepCellDevider = 2131231320;
			
			public const int ManageDepCellEdit = 2131231321;
			
			public const int ManageDepCellSwitch = 2131231322;
			
			public const int ManageDepClientName = 2131231323;
			
			public const int ManageDepFilterButton = 2131231324;
			
			public const int ManageDepSaveButton = 2131231325;
			
			public const int masked = 2131232235;
			
			public const int media_actions = 2131232236;
			
			public const int menu = 2131232237;
			
			public const int MenuAdvancedLog = 2131231327;
			
			public const int MenuEmptyTruck = 2131231328;
			
			public const int MenuPrintProductLabel = 2131231329;
			
			public const int message = 2131232238;
			
			/// <summary>
			/// META (2131231317) sits just before the Manage names (from 2131231318) because 'E'
			/// &lt; 'a'.
			/// </summary>
			public const int META = 2131231317;
			
			public const int middle = 2131232239;
			
			public const int mini = 2131232240;
			
			public const int MinusButton = 2131231330;
			
			public const int MoreImage = 2131231331;
			
			public const int MoreLayout = 2131231332;
			
			public const int MoreText = 2131231333;
			
			public const int mtrl_child_content_container = 2131232241;
			
			public const int mtrl_internal_children_alpha_tag = 2131232242;
			
			public const int multiply = 2131232243;
			
			public const int myDrawer = 2131232244;
			
			/// <summary>
			/// Name through Name4 are 2131231334 to 2131231338. NeedHelpLayoutEmail follows at
			/// 2131231339.
			/// </summary>
			public const int Name = 2131231334;
			
			public const int Name1 = 2131231335;
			
			public const int Name2 = 2131231336;
			
			public const int Name3 = 2131231337;
			
			public const int Name4 = 2131231338;
			
			public const int navigation_header_container = 2131232245;
			
			public const int NeedHelpLayoutEmail = 2131231339;
			
			public const int NeedHelpLayoutName = 2131231340;
			
			public const int NeedHelpLayoutPhone = 2131231341;
			
			public const int never = 2131232246;
			
			public const int NeverOrdered = 2131231342;
			
			public const int NewInvoiceFragmentCheckBox = 2131231343;
			
			public const int NewInvoiceFragmentPayment = 2131231344;
			
			public const int NewInvoiceFragmentPrint = 2131231345;
			
			public const int NewInvoiceFragmentSend = 2131231346;
			
			public const int NewInvoiceFragmentTotal = 2131231347;
			
			public const int NewLoadOrderCellLayoutLot = 2131231348;
			
			public const int NewLoadOrderCellLayoutLotLayout = 2131231349;
			
			public const int NewLoadOrderCellLayoutName = 2131231350;
			
			public const int NewLoadOrderCellLayoutOnHand = 2131231351;
			
			public const int NewLoadOrderCellLayoutPrice = 2131231352;
			
			public const int NewLoadOrderCellLayoutPriceLayout = 2131231353;
			
			public const int NewLoadOrderCellLayoutQtyButton = 2131231354;
			
			public const int NewLoadOrderCellLayoutTotal = 2131231355;
			
			public const int NewLoadOrderCellLayoutTruckInventory = 2131231356;
			
			public const int NewLoadOrderCellLayoutUoM = 2131231357;
			
			public const int NewLoadOrderClearGeneratedValues = 2131231358;
			
			public const int NewLoadOrderLayoutCategoriesButton = 2131231359;
			
			public const int NewLoadOrderLayoutCustom = 2131231360;
			
			public const int NewLoadOrderLayoutDoneButton = 2131231361;
			
			public const int NewLoadOrderLayoutDriver = 2131231362;
			
			public const int NewLoadOrderLayoutProductButton = 2131231363;
			
			public const int NewLoadOrderLayoutProductList = 2131231364;
			
			public const int NewLoadOrderLayoutSearchButton = 2131231365;
			
			public const int NewLoadOrderLayoutSetDateButton = 2131231366;
			
			public const int NewLoadOrderLayoutShipDate = 2131231367;
			
			public const int NewLoadOrderLayoutTerm = 2131231368;
			
			public const int NewLoadOrderLayoutTotalQty = 2131231369;
			
			public const int NewLoadOrderMenuAddComment = 2131231370;
			
			public const int NewLoadOrderMenuGenerateValues = 2131231371;
			
			public const int NewLoadOrderMenuPrint = 2131231372;
			
			public const int NewLoadOrderMenuSelectSalesman = 2131231373;
			
			public const int NewLoadOrderMenuSelectTerm = 2131231374;
			
			public const int NewLoadOrderMenuSendByEmail = 2131231375;
			
			public const int NewLoadOrderMenuSendOrder = 2131231376;
			
			public const int NewLoadOrderMenuWhatToView = 2131231377;
			
			public const int NewPaymentFragmentCellCheckBox = 2131231378;
			
			public const int NewPaymentFragmentCellComponentList = 2131231379;
			
			public const int NewPaymentFragmentCellInfo = 2131231380;
			
			public const int NewPaymentFragmentCellNumbers = 2131231381;
			
			public const int NewPaymentFragmentCellNumbersLabel = 2131231382;
			
			public const int NewPaymentFragmentCellTotal = 2131231383;
			
			public const int NewPaymentFragmentCheckBox = 2131231384;
			
			public const int NewPaymentFragmentDelete = 2131231385;
			
			public const int NewPaymentFragmentPayment = 2131231386;
			
			public const int NewPaymentFragmentPrint = 2131231387;
			
			public const int NewPaymentFragmentSend = 2131231388;
			
			public const int NewPaymentFragmentSubCellAmount = 2131231389;
			
			public const int NewPaymentFragmentSubCellType = 2131231390;
			
			public const int NewPaymentFragmentTotal = 2131231391;
			
			/// <summary>
			/// NewTransactionFragment starts at 2131231400, after the NewTransFragment block
			/// (2131231392 to 2131231399), because 'F' &lt; 'a' after "NewTrans".
			/// </summary>
			public const int NewTransactionFragmentCheckBox = 2131231400;
			
			public const int NewTransactionFragmentList = 2131231401;
			
			public const int NewTransactionFragmentPrint = 2131231402;
			
			public const int NewTransactionFragmentSend = 2131231403;
			
			public const int NewTransactionFragmentTotal = 2131231404;
			
			public const int NewTransFragmentCellClientName = 2131231392;
			
			public const int NewTransFragmentCellList = 2131231393;
			
			public const int NewTransFragmentSectionDetails = 2131231394;
			
			public const int NewTransFragmentSectionName = 2131231395;
			
			public const int NewTransFragmentSectionTotal = 2131231396;
			
			public const int NewTransFragmentSubcellCheckBox = 2131231397;
			
			public const int NewTransFragmentSubcellDate = 2131231398;
			
			public const int NewTransFragmentSubcellTotal = 2131231399;
			
			/// <summary>
			/// nextButton (2131232247) and nextServiceDate (2131232248) are lowercase.
			/// NextDeliveryDateButton (2131231405) and NextServiceDateLayout (2131231408) are
			/// uppercase. The four are interleaved here but form two separate pairs by value.
			/// </summary>
			public const int nextButton = 2131232247;
			
			public const int NextDeliveryDateButton = 2131231405;
			
			public const int NextOH = 2131231406;
			
			public const int NextOHLayout = 2131231407;
			
			public const int nextServiceDate = 2131232248;
			
			public const int NextServiceDateLayout = 2131231408;
			
			/// <summary>
			/// none holds 2131232250, after nonScrollListView1's 2131232249, because 'S' &lt; 'e'.
			/// normal (2131232251) follows.
			/// </summary>
			public const int none = 2131232250;
			
			public const int nonScrollListView1 = 2131232249;
			
			public const int normal = 2131232251;
			
			/// <summary>
			/// notification holds 2131232253, after notScannedProdList (2131232252), because 'S'
			/// &lt; 'i'.
			/// </summary>
			public const int notification = 2131232253;
			
			public const int notification_background = 2131232254;
			
			public const int notification_main_column = 2131232255;
			
			public const int notification_main_column_container = 2131232256;
			
			public const int NotInOrder = 2131231409;
			
			public const int notScannedProdList = 2131232252;
			
			public const int OfferCellAddButton = 2131231411;
			
			public const int OfferCellProductName = 2131231412;
			
			/// <summary>
			/// OfferCellTex1 through Tex12 are numbered as text. Tex1 (2131231413), Tex10
			/// (2131231414), Tex11 (2131231415) and Tex12 (2131231416) precede Tex2 (2131231417),
			/// and Tex9 ends the run at 2131231424.
			/// </summary>
			public const int OfferCellTex1 = 2131231413;
			
			public const int OfferCellTex10 = 2131231414;
			
			public const int OfferCellTex11 = 2131231415;
			
			public const int OfferCellTex12 = 2131231416;
			
			public const int OfferCellTex2 = 2131231417;
			
			public const int OfferCellTex3 = 2131231418;
			
			public const int OfferCellTex4 = 2131231419;
			
			public const int OfferCellTex5 = 2131231420;
			
			public const int OfferCellTex6 = 2131231421;
			
			public const int OfferCellTex7 = 2131231422;
			
			public const int OfferCellTex8 = 2131231423;
			
			public const int OfferCellTex9 = 2131231424;
			
			public const int OffersActivityClientName = 2131231425;
			
			public const int OffersActivityHeader = 2131231426;
			
			public const int OffersActivityOffersList = 2131231427;
			
			/// <summary>
			/// oh (2131232257) and OH (2131231410) are separate constants, one in each run.
			/// </summary>
			public const int oh = 2131232257;
			
			public const int OH = 2131231410;
			
			public const int OnCredit = 2131231428;
			
			public const int OnHand = 2131231429;
			
			public const int OnPO = 2131231430;
			
			public const int OnSales = 2131231431;
			
			public const int openAmountLabel = 2131232258;
			
			public const int OrderByDepartmentCellCheckBox = 2131231432;
			
			public const int OrderByDepartmentCellDepartmentName = 2131231433;
			
			public const int OrderByDepartmentCellOrderNumber = 2131231434;
			
			public const int OrderByDepartmentCellShipDate = 2131231435;
			
			public const int OrderByDepartmentCellTotalAmount = 2131231436;
			
			/// <summary>
			/// orderComments (2131232259) precedes the orderinbatchcheckboxlayout group. Its
			/// lowercase-suffixed member, orderinbatchcheckboxlayoutponumber, comes last at
			/// 2131232267.
			/// </summary>
			public const int orderComments = 2131232259;
			
			public const int orderinbatchcheckboxlayoutCheckBox = 2131232260;
			
			public const int orderinbatchcheckboxlayoutClientName = 2131232261;
			
			public const int orderinbatchcheckboxlayoutCompany = 2131232262;
			
			public const int orderinbatchcheckboxlayoutponumber = 2131232267;
			
			public const int orderinbatchcheckboxlayoutSpace = 2131232263;
			
			public const int orderinbatchcheckboxlayoutStatus = 2131232264;
			
			public const int orderinbatchcheckboxlayoutTerm = 2131232265;
			
			public const int orderinbatchcheckboxlayoutTotal = 2131232266;
			
			/// <summary>
			/// The lowercase ordersfragmentcell constants (2131232268 to 2131232271) are separate
			/// from the uppercase OrdersFragment ones (2131231464 to 2131231471).
			/// </summary>
			public const int ordersfragmentcellClientName = 2131232268;
			
			public const int ordersfragmentcellFullCell = 2131232269;
			
			public const int ordersfragmentcellOrderType = 2131232270;
			
			public const int ordersfragmentcellTotal = 2131232271;
			
			/// <summary>
			/// OrdersFragmentLayoutEmailOrders holds 2131231464, after OrderTerm (2131231463),
			/// because 'T' &lt; 's' after "Order".
			/// </summary>
			public const int OrdersFragmentLayoutEmailOrders = 2131231464;
			
			public const int OrdersFragmentLayoutFilter = 2131231465;
			
			public const int OrdersFragmentLayoutOrderList = 2131231466;
			
			public const int OrdersFragmentLayoutSendOrders = 2131231467;
			
			public const int OrdersFragmentLayoutSendOrdersLayout1 = 2131231468;
			
			public const int OrdersFragmentLayoutTotalLabel = 2131231469;
			
			public const int OrdersFragmentOrderCellLayoutClientName = 2131231470;
			
			public const int OrdersFragmentOrderCellLayoutTotal = 2131231471;
			
			public const int OrderSignatureLayoutClearButton = 2131231437;
			
			/// <summary>
			/// Named as it stands. OrderSignatureLayoutlayout1 to layout3 (2131231443 to
			/// 2131231445) come after the uppercase-suffixed OrderSignatureLayout constants, which
			/// end with SignatureNameLabel at 2131231442.
			/// </summary>
			public const int OrderSignatureLayoutlayout1 = 2131231443;
			
			public const int OrderSignatureLayoutlayout2 = 2131231444;
			
			public const int OrderSignatureLayoutlayout3 = 2131231445;
			
			public const int OrderSignatureLayoutNotUsedContainer = 2131231438;
			
			public const int OrderSignatureLayoutSaveButton = 2131231439;
			
			public const int OrderSignatureLayoutSignatureContainer = 2131231440;
			
			public const int OrderSignatureLayoutSignatureName = 2131231441;
			
			public const int OrderSignatureLayoutSignatureNameLabel = 2131231442;
			
			/// <summary>
			/// OrderStatus (2131231446) precedes the OrderTemplateCell group (from 2131231447)
			/// because 'S' &lt; 'T'.
			/// </summary>
			public const int OrderStatus = 2131231446;
			
			public const int OrderTemplateCellAddMore = 2131231447;
			
			public const int OrderTemplateCellCurrentPrice = 2131231448;
			
			public const int OrderTemplateCellLineComment = 2131231449;
			
			public const int OrderTemplateCellLot = 2131231450;
			
			public const int OrderTemplateCellName = 2131231451;
			
			public const int OrderTemplateCellOnHand = 2131231452;
			
			public const int OrderTemplateCellOrdered = 2131231453;
			
			public const int OrderTemplateCellPreviousDate = 2131231454;
			
			public const int OrderTemplateCellPreviousFiller = 2131231455;
			
			public const int OrderTemplateCellPreviousPerWeek = 2131231456;
			
			public const int OrderTemplateCellPreviousPrice = 2131231457;
			
			public const int OrderTemplateCellPreviousQty = 2131231458;
			
			/// <summary>
			/// OrderTemplateCellUOM (2131231459) and OrderTemplateCellUomText (2131231460) sort by
			/// the second letter of the suffix: 'O' &lt; 'o'.
			/// </summary>
			public const int OrderTemplateCellUOM = 2131231459;
			
			public const int OrderTemplateCellUomText = 2131231460;
			
			public const int OrderTemplateLayout1 = 2131231461;
			
			public const int OrderTemplateLayout2 = 2131231462;
			
			public const int OrderTerm = 2131231463;
			
			public const int OriginalQty = 2131231472;
			
			public const int outline = 2131232272;
			
			public const int Outs = 2131231473;
			
			public const int OutsLayout = 2131231474;
			
			/// <summary>
			/// OverShort (2131231475), OverShortCost (2131231476) and OverShortLayout (2131231477)
			/// are consecutive, with the bare prefix first.
			/// </summary>
			public const int OverShort = 2131231475;
			
			public const int OverShortCost = 2131231476;
			
			public const int OverShortLayout = 2131231477;
			
			public const int parallax = 2131232273;
			
			public const int parentPanel = 2131232274;
			
			public const int parent_matrix = 2131232275;
			
			public const int parlevelcellAdjustment = 2131232276;
			
			public const int parlevelcellCounted = 2131232277;
			
			/// <summary>
			/// parlevelcellcountedLabel holds 2131232292, after every uppercase-suffixed
			/// parlevelcell name, which ends with parlevelcellSoldFrom at 2131232291.
			/// </summary>
			public const int parlevelcellcountedLabel = 2131232292;
			
			public const int parlevelcellCrazyLayout = 2131232278;
			
			public const int parlevelcellCredit = 2131232279;
			
			public const int parlevelcellHidden = 2131232280;
			
			public const int parlevelcelllabel2 = 2131232293;
			
			public const int parlevelcelllabelDeliv = 2131232294;
			
			public const int parlevelcelllabelSold = 2131232295;
			
			public const int parlevelcellLeyout1 = 2131232281;
			
			public const int parlevelcellMore = 2131232282;
			
			public const int parlevelcellNewconLabel = 2131232284;
			
			public const int parlevelcellNewCons = 2131232283;
			
			public const int parlevelcellOldCons = 2131232285;
			
			public const int parlevelcellOldPrice = 2131232286;
			
			public const int parlevelcellOnHand = 2131232287;
			
			public const int parlevelcellPrice = 2131232288;
			
			public const int parlevelcellProductName = 2131232289;
			
			public const int parlevelcellSold = 2131232290;
			
			public const int parlevelcellSoldFrom = 2131232291;
			
			public const int PaymentFragmentCellLayoutAllLayout = 2131231478;
			
			public const int PaymentFragmentCellLayoutClientName = 2131231479;
			
			public const int PaymentFragmentCellLayoutInvoiceNumber = 2131231480;
			
			public const int PaymentFragmentCellLayoutInvoiceNumberLabel = 2131231481;
			
			public const int PaymentFragmentCellLayoutPaidAmount = 2131231482;
			
			public const int PaymentFragmentCellLayoutPaidAmountLabel = 2131231483;
			
			public const int PaymentFragmentCellLayoutPaymentMethod = 2131231484;
			
			public const int PaymentFragmentCellLayoutPaymentMethodLabel = 2131231485;
			
			public const int PaymentFragmentLayoutAddPayment = 2131231486;
			
			public const int PaymentFragmentLayoutList = 2131231487;
			
			public const int PaymentFragmentLayoutSendPayments = 2131231488;
			
			public const int PaymentFragmentLayoutSpace = 2131231489;
			
			/// <summary>
			/// paymentImage (2131232296), paymentsList (2131232297) and paymentsetvaluesDoneMenu
			/// (2131232298) follow 'I' &lt; 's' and then 'L' &lt; 'e'.
			/// </summary>
			public const int paymentImage = 2131232296;
			
			public const int PaymentSelectClientActivityList = 2131231490;
			
			public const int PaymentSetValuesActivityLayoutAddPayment = 2131231491;
			
			public const int PaymentSetValuesActivityLayoutClientName = 2131231492;
			
			public const int PaymentSetValuesActivityLayoutCreditAmount = 2131231493;
			
			public const int PaymentSetValuesActivityLayoutDeletePayment = 2131231494;
			
			public const int PaymentSetValuesActivityLayoutDocNumber = 2131231495;
			
			public const int PaymentSetValuesActivityLayoutDocNumberCredits = 2131231496;
			
			public const int PaymentSetValuesActivityLayoutOpenAmount = 2131231497;
			
			public const int PaymentSetValuesActivityLayoutPaymentList = 2131231498;
			
			public const int PaymentSetValuesActivityLayoutSavePayment = 2131231499;
			
			public const int PaymentSetValuesActivityLayoutSavePrintPayment = 2131231500;
			
			public const int PaymentSetValuesActivityLayoutStillOpenAmount = 2131231501;
			
			/// <summary>
			/// PaymentSetValuesActivityLayoutText1 (2131231502), Text1111 (2131231503), Text2
			/// (2131231504), Text21 (2131231505), Text22 (2131231506) and Text27 (2131231507)
			/// follow text order of the suffix.
			/// </summary>
			public const int PaymentSetValuesActivityLayoutText1 = 2131231502;
			
			public const int PaymentSetValuesActivityLayoutText1111 = 2131231503;
			
			public const int PaymentSetValuesActivityLayoutText2 = 2131231504;
			
			public const int PaymentSetValuesActivityLayoutText21 = 2131231505;
			
			public const int PaymentSetValuesActivityLayoutText22 = 2131231506;
			
			public const int PaymentSetValuesActivityLayoutText27 = 2131231507;
			
			public const int PaymentSetValuesActivityLayoutTotalPaid = 2131231508;
			
			public const int PaymentSetValuesCellLayoutAmount = 2131231509;
			
			public const int PaymentSetValuesCellLayoutBankLabel = 2131231510;
			
			public const int PaymentSetValuesCellLayoutBankLayout = 2131231511;
			
			public const int PaymentSetValuesCellLayoutBankSpinner = 2131231512;
			
			public const int PaymentSetValuesCellLayoutCheckNumber = 2131231513;
			
			public const int PaymentSetValuesCellLayoutComments = 2131231514;
			
			public const int PaymentSetValuesCellLayoutPaymentMethodSpinner = 2131231515;
			
			public const int PaymentSetValuesCellLayoutPostedDate = 2131231516;
			
			public const int PaymentSetValuesCellLayoutText3 = 2131231517;
			
			public const int PaymentSetValuesCellLayoutText4 = 2131231518;
			
			public const int PaymentSetValuesCellLayoutText5 = 2131231519;
			
			public const int PaymentSetValuesCellLayoutText51 = 2131231520;
			
			public const int paymentsetvaluesDoneMenu = 2131232298;
			
			public const int paymentsList = 2131232297;
			
			public const int PerWeek = 2131231521;
			
			public const int pin = 2131232299;
			
			public const int plus90 = 2131232300;
			
			public const int PlusButton = 2131231522;
			
			/// <summary>
			/// Previously (2131231525), PreviouslyLayout (2131231526) and PreviouslyOrdered
			/// (2131231527) are consecutive. The PreviouslyOrderedTemplate constants follow from
			/// 2131231528.
			/// </summary>
			public const int Previously = 2131231525;
			
			public const int PreviouslyLayout = 2131231526;
			
			public const int PreviouslyOrdered = 2131231527;
			
			/// <summary>
			/// The previouslyOrderedMenu constants (2131232301 to 2131232324) precede
			/// previouslyOrderedPreSaleMenu (2131232325 to 2131232338) because 'M' &lt; 'P'.
			/// </summary>
			public const int previouslyOrderedMenuComments = 2131232301;
			
			public const int previouslyOrderedMenuCompany = 2131232302;
			
			public const int previouslyOrderedMenuCrateInOn = 2131232303;
			
			public const int previouslyOrderedMenuDiscount = 2131232304;
			
			public const int previouslyOrderedMenuDisolClientValues = 2131232305;
			
			public const int previouslyOrderedMenuEditClient = 2131232306;
			
			public const int previouslyOrderedMenuEmail = 2131232307;
			
			public const int previouslyOrderedMenuFilter = 2131232308;
			
			public const int previouslyOrderedMenuFilterAdded = 2131232309;
			
			public const int previouslyOrderedMenuFilterAll = 2131232310;
			
			public const int previouslyOrderedMenuFilterCounted = 2131232311;
			
			public const int previouslyOrderedMenuFilterMustCount = 2131232312;
			
			public const int previouslyOrderedMenuFilterNotCounted = 2131232313;
			
			public const int previouslyOrderedMenuOffers = 2131232314;
			
			public const int previouslyOrderedMenuPayment = 2131232315;
			
			public const int previouslyOrderedMenuReset = 2131232316;
			
			public const int previouslyOrderedMenuScanner = 2131232317;
			
			public const int previouslyOrderedMenuSelectDriver = 2131232318;
			
			public const int previouslyOrderedMenuSelectPriceLevel = 2131232319;
			
			public const int previouslyOrderedMenuSetPO = 2131232320;
			
			public const int previouslyOrderedMenuTakeSurvey = 2131232321;
			
			public const int previouslyOrderedMenuUseLsp = 2131232322;
			
			public const int previouslyOrderedMenuViewCaptures = 2131232323;
			
			public const int previouslyOrderedMenuWhatToView = 2131232324;
			
			public const int previouslyOrderedPreSaleMenuComments = 2131232325;
			
			public const int previouslyOrderedPreSaleMenuDeleteOrder = 2131232326;
			
			public const int previouslyOrderedPreSaleMenuDiscount = 2131232327;
			
			public const int previouslyOrderedPreSaleMenuEmail = 2131232328;
			
			public const int previouslyOrderedPreSaleMenuOffers = 2131232329;
			
			public const int previouslyOrderedPreSaleMenuPrint = 2131232330;
			
			public const int previouslyOrderedPreSaleMenuSendOrder = 2131232331;
			
			public const int previouslyOrderedPreSaleMenuSetPO = 2131232332;
			
			public const int previouslyOrderedPreSaleMenuSetShipDate = 2131232333;
			
			public const int previouslyOrderedPreSaleMenuSharePdf = 2131232334;
			
			public const int previouslyOrderedPreSaleMenuShipVia = 2131232335;
			
			public const int previouslyOrderedPreSaleMenuSignature = 2131232336;
			
			public const int previouslyOrderedPreSaleMenuViewPdf = 2131232337;
			
			public const int previouslyOrderedPreSaleMenuWhatToView = 2131232338;
			
			public const int PreviouslyOrderedTemplateActivityLayoutBoxQty = 2131231528;
			
			public const int PreviouslyOrderedTemplateActivityLayoutClientName = 2131231529;
			
			public const int PreviouslyOrderedTemplateActivityLayoutCredit = 2131231530;
			
			public const int PreviouslyOrderedTemplateActivityLayoutDone = 2131231531;
			
			public const int PreviouslyOrderedTemplateActivityLayoutDriverText = 2131231532;
			
			public const int PreviouslyOrderedTemplateActivityLayoutDynamicButton1 = 2131231533;
			
			public const int PreviouslyOrderedTemplateActivityLayoutDynamicButton2 = 2131231534;
			
			public const int PreviouslyOrderedTemplateActivityLayoutDynamicButton3 = 2131231535;
			
			public const int PreviouslyOrderedTemplateActivityLayoutDynamicButton4 = 2131231536;
			
			public const int PreviouslyOrderedTemplateActivityLayoutDynamicButton5 = 2131231537;
			
			public const int PreviouslyOrderedTemplateActivityLayoutLinesNumber = 2131231538;
			
			public const int PreviouslyOrderedTemplateActivityLayoutNotUsedTextbox = 2131231539;
			
			public const int PreviouslyOrderedTemplateActivityLayoutPOText = 2131231540;
			
			public const int PreviouslyOrderedTemplateActivityLayoutProd = 2131231541;
			
			public const int PreviouslyOrderedTemplateActivityLayoutProductList = 2131231542;
			
			public const int PreviouslyOrderedTemplateActivityLayoutPromo = 2131231543;
			
			public const int PreviouslyOrderedTemplateActivityLayoutSearch = 2131231544;
			
			public const int PreviouslyOrderedTemplateActivityLayoutSendOrder = 2131231545;
			
			public const int PreviouslyOrderedTemplateActivityLayoutViewCats = 2131231546;
			
			/// <summary>
			/// PreviouslyOrderedTemplateActivityListSpace (2131231547) and OrderComment
			/// (2131231548) follow all the PreviouslyOrderedTemplateActivityLayout constants,
			/// because 'L', 'i' and 'O' sort after "Layout" at the differing characters.
			/// </summary>
			public const int PreviouslyOrderedTemplateActivityListSpace = 2131231547;
			
			public const int PreviouslyOrderedTemplateActivityOrderComment = 2131231548;
			
			/// <summary>
			/// PrevOrderedTemplateLayoutProductDraggableList (2131231523) and ShipDate (2131231524)
			/// precede Previously (2131231525) because 'O' &lt; 'i' after "Prev".
			/// </summary>
			public const int PrevOrderedTemplateLayoutProductDraggableList = 2131231523;
			
			public const int PrevOrderedTemplateLayoutShipDate = 2131231524;
			
			/// <summary>
			/// Price (2131231549), PriceLabel (2131231550), PriceLb (2131231551), PriceValue
			/// (2131231552) and PriceValueLayout (2131231553) are in ordinal order.
			/// </summary>
			public const int Price = 2131231549;
			
			public const int PriceLabel = 2131231550;
			
			public const int PriceLb = 2131231551;
			
			public const int PriceValue = 2131231552;
			
			public const int PriceValueLayout = 2131231553;
			
			public const int PrintButton = 2131231554;
			
			public const int ProductButton = 2131231555;
			
			public const int ProductCatalogImageActivityLayoutAdd = 2131231556;
			
			public const int ProductCatalogImageActivityLayoutSearch = 2131231557;
			
			public const int ProductCatalogImageActivityLayoutSearchList = 2131231558;
			
			public const int ProductCost = 2131231559;
			
			public const int ProductDetails = 2131231560;
			
			public const int ProductDetailsActivityLayoutProductImage = 2131231561;
			
			public const int ProductDetailsActivityLayoutProductName = 2131231562;
			
			public const int ProductDetailsActivityLayoutPropertiesList = 2131231563;
			
			public const int ProductDetailsActivitySpinner = 2131231564;
			
			public const int ProductDetailsButton = 2131231565;
			
			public const int ProductDetailsCellLayoutLabel = 2131231566;
			
			public const int ProductDetailsCellLayoutValue = 2131231567;
			
			public const int ProductDetailsCode = 2131231568;
			
			public const int ProductDetailsCodeLayout = 2131231569;
			
			public const int ProductDetailsExtraPropertiesLayout = 2131231570;
			
			public const int ProductDetailsExtraPropertiesLayout1 = 2131231571;
			
			public const int ProductDetailsExtraPropertiesList = 2131231572;
			
			public const int ProductDetailsImage = 2131231573;
			
			public const int ProductDetailsLowestPrice = 2131231574;
			
			public const int ProductDetailsLowestPriceLayout = 2131231575;
			
			public const int ProductDetailsName = 2131231576;
			
			public const int ProductDetailsOnHand = 2131231577;
			
			public const int ProductDetailsOnHandLayout = 2131231578;
			
			public const int ProductDetailsPackaging = 2131231579;
			
			public const int ProductDetailsPackagingLayout = 2131231580;
			
			public const int ProductDetailsPreviousInvoiceList = 2131231581;
			
			public const int ProductDetailsPreviousInvoicesLayout = 2131231582;
			
			public const int ProductDetailsRegularPrice = 2131231583;
			
			public const int ProductDetailsRegularPriceLayout = 2131231584;
			
			public const int ProductDetailsSalesPrice = 2131231585;
			
			public const int ProductDetailsSalesPriceLayout = 2131231586;
			
			public const int ProductDetailsTrukInventory = 2131231587;
			
			public const int ProductDetailsTrukInventoryLayout = 2131231588;
			
			/// <summary>
			/// ProductDetailsUnitPrice holds 2131231591, after ProductDetailsUPC (2131231589) and
			/// UPCLayout (2131231590), because 'P' &lt; 'n'.
			/// </summary>
			public const int ProductDetailsUnitPrice = 2131231591;
			
			public const int ProductDetailsUnitPriceLayout = 2131231592;
			
			public const int ProductDetailsUPC = 2131231589;
			
			public const int ProductDetailsUPCLayout = 2131231590;
			
			public const int ProductImage = 2131231593;
			
			public const int ProductImageCatalogActivityLayoutContainer = 2131231594;
			
			public const int ProductImageCatalogActivityLayoutOH1 = 2131231595;
			
			public const int ProductImageCatalogActivityLayoutOnHand = 2131231596;
			
			public const int ProductImageCatalogActivityLayoutPackage = 2131231597;
			
			public const int ProductImageCatalogActivityLayoutPrice = 2131231598;
			
			public const int ProductImageCatalogActivityLayoutPrice1 = 2131231599;
			
			public const int ProductImageCatalogActivityLayoutProductImage = 2131231600;
			
			public const int ProductImageCatalogActivityLayoutProductName = 2131231601;
			
			/// <summary>
			/// ProductImageCatalogActivityLayoutUoM holds 2131231603, after UPC (2131231602),
			/// because 'P' &lt; 'o'.
			/// </summary>
			public const int ProductImageCatalogActivityLayoutUoM = 2131231603;
			
			public const int ProductImageCatalogActivityLayoutUoM1 = 2131231604;
			
			public const int ProductImageCatalogActivityLayoutUPC = 2131231602;
			
			public const int ProductImageCatalogActivityLayoutWeight = 2131231605;
			
			public const int ProductImageLayoutImage = 2131231606;
			
			public const int productlistactivitylayoutList = 2131232340;
			
			public const int productlistactivitylayoutSearch = 2131232341;
			
			/// <summary>
			/// ProductName (2131231607) and productName (2131232339) are separate constants. The
			/// wrong one makes FindViewById return null in a layout that carries only the other.
			/// </summary>
			public const int ProductName = 2131231607;
			
			public const int productName = 2131232339;
			
			public const int ProductTextView = 2131231608;
			
			public const int progress_circular = 2131232342;
			
			public const int progress_horizontal = 2131232343;
			
			public const int ProjectionCellLayoutOH = 2131231609;
			
			public const int ProjectionCellLayoutPrice = 2131231610;
			
			public const int ProjectionCellLayoutProdName = 2131231611;
			
			public const int ProjectionCellLayoutProjected = 2131231612;
			
			public const int ProjectionCellLayoutProjectedLabel = 2131231613;
			
			public const int Qty = 2131231614;
			
			public const int qty1 = 2131232344;
			
			public const int qty2 = 2131232345;
			
			public const int qty3 = 2131232346;
			
			/// <summary>
			/// QtyButton (2131231615) and Qtybutton (2131231620) are distinct. All
			/// uppercase-suffixed Qty names (ET, Sold, TV, Value) fall between them, and Qtylabel
			/// ends the group at 2131231621.
			/// </summary>
			public const int QtyButton = 2131231615;
			
			public const int Qtybutton = 2131231620;
			
			public const int QtyET = 2131231616;
			
			public const int Qtylabel = 2131231621;
			
			public const int QtySold = 2131231617;
			
			public const int QtyTV = 2131231618;
			
			public const int QtyValue = 2131231619;
			
			public const int radio = 2131232347;
			
			public const int radioGroup1 = 2131232348;
			
			public const int RandomWeight = 2131231623;
			
			public const int ReadyLayout = 2131231624;
			
			public const int RealNameET = 2131231625;
			
			public const int receiveinventorycelllayoutLot = 2131232349;
			
			public const int receiveinventorycelllayoutLots = 2131232350;
			
			public const int receiveinventorycelllayoutName = 2131232351;
			
			public const int receiveinventorycelllayoutOnHand = 2131232352;
			
			public const int receiveinventorycelllayoutQty = 2131232353;
			
			public const int receiveinventorycelllayoutUoM = 2131232354;
			
			public const int receiveinventorycelllayoutUoMLayout = 2131232355;
			
			public const int receiveinventorycelllayoutWeight = 2131232356;
			
			public const int receiveinventorycelllayoutWeightLayout = 2131232357;
			
			public const int receiveloadactivityLayoutActiveButton = 2131232358;
			
			public const int receiveloadactivityLayoutDoneButton = 2131232359;
			
			public const int receiveloadactivityLayoutPrintCancelButton = 2131232360;
			
			public const int receiveloadactivityLayoutProductList = 2131232361;
			
			public const int receiveloadactivityLayoutSaveButton = 2131232362;
			
			public const int receiveloadactivityLayoutSearchButton = 2131232363;
			
			public const int receiveloadactivityLayoutTotal = 2131232364;
			
			/// <summary>
			/// RecOrderedImage, RecOrderedLayout and RecOrderedText (2131231626 to 2131231628)
			/// precede RefreshButton (2131231629) because 'c' &lt; 'f'.
			/// </summary>
			public const int RecOrderedImage = 2131231626;
			
			public const int RecOrderedLayout = 2131231627;
			
			public const int RecOrderedText = 2131231628;
			
			public const int RefreshButton = 2131231629;
			
			public const int ReportsLayoutList = 2131231630;
			
			public const int ReqLoad = 2131231631;
			
			public const int ReshipButton = 2131231632;
			
			public const int ReturnButton = 2131231633;
			
			public const int right = 2131232365;
			
			public const int right_icon = 2131232366;
			
			public const int right_side = 2131232367;
			
			/// <summary>
			/// Named as it stands. RL (2131231622) sits just before RandomWeight (2131231623)
			/// because 'L' &lt; 'a'.
			/// </summary>
			public const int RL = 2131231622;
			
			public const int RouteImage = 2131231634;
			
			public const int RouteReturnsActivityLayoutDone = 2131231635;
			
			public const int RouteReturnsActivityLayoutFilter = 2131231636;
			
			public const int RouteReturnsActivityLayoutPrint = 2131231637;
			
			public const int RouteReturnsActivityLayoutProductList = 2131231638;
			
			public const int RouteReturnsActivityLayoutSave = 2131231639;
			
			public const int RouteReturnsCellDamaged = 2131231640;
			
			public const int RouteReturnsCellDumpsTV = 2131231641;
			
			public const int RouteReturnsCellLot = 2131231642;
			
			public const int RouteReturnsCellName = 2131231643;
			
			/// <summary>
			/// Named as it stands, at 2131231644.
			/// </summary>
			public const int RouteReturnsCellPreviousFille2r = 2131231644;
			
			public const int RouteReturnsCellReshipsTV = 2131231645;
			
			public const int RouteReturnsCellReturnsTV = 2131231646;
			
			public const int RouteReturnsCellUnload = 2131231647;
			
			public const int RouteReturnsCellUoM = 2131231648;
			
			/// <summary>
			/// routeSpinner (2131232368) and rpriceLevelButton (2131232369) are lowercase. RtnET,
			/// listed after them, is uppercase at 2131231649.
			/// </summary>
			public const int routeSpinner = 2131232368;
			
			public const int rpriceLevelButton = 2131232369;
			
			public const int RtnET = 2131231649;
			
			public const int SalesButton = 2131231653;
			
			public const int SalesHistoryCellLayoutDate = 2131231654;
			
			public const int SalesHistoryCellLayoutDateLabel = 2131231655;
			
			public const int SalesHistoryCellLayoutDumps = 2131231656;
			
			public const int SalesHistoryCellLayoutDumpsLabel = 2131231657;
			
			public const int SalesHistoryCellLayoutLastOH = 2131231658;
			
			public const int SalesHistoryCellLayoutLastOHLabel = 2131231659;
			
			public const int SalesHistoryCellLayoutNextOH = 2131231660;
			
			public const int SalesHistoryCellLayoutNextOHLabel = 2131231661;
			
			public const int SalesHistoryCellLayoutReturns = 2131231662;
			
			public const int SalesHistoryCellLayoutReturnsLabel = 2131231663;
			
			public const int SalesHistoryCellLayoutSold = 2131231664;
			
			public const int SalesHistoryCellLayoutSoldByCustomer = 2131231665;
			
			public const int SalesHistoryCellLayoutSoldByCustomerLabel = 2131231666;
			
			public const int SalesHistoryCellLayoutSoldLabel = 2131231667;
			
			public const int SalesHistoryCellLayoutStays = 2131231668;
			
			public const int SalesHistoryCellLayoutStaysLabel = 2131231669;
			
			public const int SalesHistoryClientLabel = 2131231670;
			
			public const int SalesHistoryClientName = 2131231671;
			
			public const int SalesHistoryDoneButton = 2131231672;
			
			public const int SalesHistoryLayout = 2131231673;
			
			public const int SalesHistoryLayoutNextDelivery = 2131231674;
			
			public const int SalesHistoryLayoutProjected = 2131231675;
			
			public const int SalesHistoryList = 2131231676;
			
			public const int SalesHistoryProdDetails = 2131231677;
			
			public const int SalesHistoryProduct = 2131231678;
			
			/// <summary>
			/// The projection weekday constants are numbered alphabetically, not in calendar order:
			/// Friday 2131231680, Monday 2131231681, Saturday 2131231682, Sunday 2131231683,
			/// Thursday 2131231684, Tuesday 2131231685, Wednesday 2131231686. A weekday offset
			/// added to Monday's value gives the wrong view.
			/// </summary>
			public const int SalesHistoryprojectionFriday = 2131231680;
			
			/// <summary>
			/// SalesHistoryProjectionLayout (2131231679) precedes every SalesHistoryprojection
			/// weekday constant because 'P' &lt; 'p'.
			/// </summary>
			public const int SalesHistoryProjectionLayout = 2131231679;
			
			public const int SalesHistoryprojectionMonday = 2131231681;
			
			public const int SalesHistoryprojectionSaturday = 2131231682;
			
			public const int SalesHistoryprojectionSunday = 2131231683;
			
			public const int SalesHistoryprojectionThursday = 2131231684;
			
			public const int SalesHistoryprojectionTuesday = 2131231685;
			
			public const int SalesHistoryprojectionWednesday = 2131231686;
			
			/// <summary>
			/// SalesmanButton holds 2131231700, after every SalesReport name, because 'R' &lt; 'm'
			/// after "Sales".
			/// </summary>
			public const int SalesmanButton = 2131231700;
			
			/// <summary>
			/// Named as it stands. SalesReporSalesmanLayout (2131231687) and
			/// SalesReporSelectSalesman (2131231688) precede SalesReportCommission (2131231689)
			/// because 'S' &lt; 't' after "SalesRepor".
			/// </summary>
			public const int SalesReporSalesmanLayout = 2131231687;
			
			public const int SalesReporSelectSalesman = 2131231688;
			
			public const int SalesReportCommission = 2131231689;
			
			public const int SalesReportCommissionLayout = 2131231690;
			
			public const int SalesReportDeliveryLayout = 2131231691;
			
			public const int SalesReportFromDate = 2131231692;
			
			public const int SalesReportFromDateLabel = 2131231693;
			
			public const int SalesReportRun = 2131231694;
			
			public const int SalesReportRunWithDetails = 2131231695;
			
			public const int SalesReportSendByEmail = 2131231696;
			
			public const int SalesReportToDate = 2131231697;
			
			public const int SalesReportToDateLayout = 2131231698;
			
			public const int SalesReportUseDelivery = 2131231699;
			
			public const int SaveButton = 2131231701;
			
			public const int save_image_matrix = 2131232370;
			
			public const int save_non_transition_alpha = 2131232371;
			
			public const int save_scale_type = 2131232372;
			
			public const int sb = 2131232373;
			
			public const int scannButton = 2131232374;
			
			public const int screen = 2131232375;
			
			public const int scroll = 2131232376;
			
			/// <summary>
			/// scrollable holds 2131232381, after scrollView1 (2131232380), because 'V' &lt; 'a'.
			/// </summary>
			public const int scrollable = 2131232381;
			
			public const int scrollIndicatorDown = 2131232377;
			
			public const int scrollIndicatorUp = 2131232378;
			
			public const int scrollView = 2131232379;
			
			public const int scrollView1 = 2131232380;
			
			public const int SearchButton = 2131231702;
			
			public const int SearchByCategory = 2131231703;
			
			public const int SearchByProduct = 2131231704;
			
			public const int SearchImage = 2131231705;
			
			public const int SearchInCurrentTransaction = 2131231706;
			
			public const int SearchInProductList = 2131231707;
			
			public const int SearchInRadioGroup = 2131231708;
			
			/// <summary>
			/// searchLayout (2131232382) and SearchLayout (2131231709) are different constants. So
			/// are searchView (2131232383) and SearchView (2131231711). Each pair differs only in
			/// the first letter's case.
			/// </summary>
			public const int searchLayout = 2131232382;
			
			public const int SearchLayout = 2131231709;
			
			public const int SearchText = 2131231710;
			
			public const int SearchView = 2131231711;
			
			public const int searchView = 2131232383;
			
			public const int searchView1 = 2131232384;
			
			/// <summary>
			/// search_badge (2131232385) follows searchView1 (2131232384) because 'V' &lt; '_'. The
			/// search_ names then run through search_voice_btn at 2131232394.
			/// </summary>
			public const int search_badge = 2131232385;
			
			public const int search_bar = 2131232386;
			
			public const int search_button = 2131232387;
			
			public const int search_close_btn = 2131232388;
			
			public const int search_edit_frame = 2131232389;
			
			public const int search_go_btn = 2131232390;
			
			public const int search_mag_icon = 2131232391;
			
			public const int search_plate = 2131232392;
			
			public const int search_src_text = 2131232393;
			
			public const int search_voice_btn = 2131232394;
			
			public const int secondaryTitleLabel = 2131232395;
			
			/// <summary>
			/// selectAllPayments (2131232396), selectAllSentOrders (2131232397),
			/// select_dialog_listview (2131232398), selected (2131232399) and
			/// selectmultiplePayments (2131232400) are ordered by 'A' &lt; '_' &lt; 'e' &lt; 'm'
			/// after "select".
			/// </summary>
			public const int selectAllPayments = 2131232396;
			
			public const int selectAllSentOrders = 2131232397;
			
			public const int selected = 2131232399;
			
			public const int SelectInvoiceCellLayoutCheckbox = 2131231712;
			
			public const int SelectInvoiceCellLayoutDate = 2131231713;
			
			public const int SelectInvoiceCellLayoutNumber = 2131231714;
			
			public const int SelectInvoiceCellLayoutOpen = 2131231715;
			
			public const int SelectInvoiceLayoutAddPayment = 2131231716;
			
			public const int SelectInvoiceLayoutCreditAccount = 2131231717;
			
			public const int SelectInvoiceLayoutList = 2131231718;
			
			public const int selectmultiplePayments = 2131232400;
			
			public const int select_dialog_listview = 2131232398;
			
			public const int selfServiceMenuExportData = 2131232401;
			
			public const int selfServiceMenuRemoteControl = 2131232402;
			
			public const int selfServiceMenuSendLog = 2131232403;
			
			public const int SendButton = 2131231719;
			
			public const int SendByEmailMenuOption = 2131231720;
			
			/// <summary>
			/// sentordercheckbox holds 2131232406, after sentOrderDetailCompleteCell (2131232405),
			/// because 'O' &lt; 'o'.
			/// </summary>
			public const int sentordercheckbox = 2131232406;
			
			public const int sentorderdetailcellClientName = 2131232407;
			
			public const int sentorderdetailcellCustomerName = 2131232408;
			
			/// <summary>
			/// sentorderdetailcellheader holds 2131232412, after sentorderdetailcellTotal
			/// (2131232411), because lowercase 'h' sorts after every uppercase suffix.
			/// </summary>
			public const int sentorderdetailcellheader = 2131232412;
			
			public const int sentorderdetailcellOrderType = 2131232409;
			
			public const int sentorderdetailcellTextLayout = 2131232410;
			
			public const int sentorderdetailcellTotal = 2131232411;
			
			public const int sentOrderDetailCellTransType = 2131232404;
			
			public const int sentOrderDetailCompleteCell = 2131232405;
			
			public const int sentorderfootercellSendButton = 2131232413;
			
			public const int sentorderheadercellText = 2131232414;
			
			public const int sentordersButtonsDuplicate = 2131232415;
			
			public const int sentordersButtonsPrint = 2131232416;
			
			public const int sentordersButtonsResend = 2131232417;
			
			public const int sentordersButtonsSendByEmail = 2131232418;
			
			/// <summary>
			/// sentordersfiltersdate (2131232420) and sentordersfilterspinner (2131232421) follow
			/// sentordersSearchBar (2131232419), although they are declared before it.
			/// </summary>
			public const int sentordersfiltersdate = 2131232420;
			
			public const int sentordersfilterspinner = 2131232421;
			
			public const int SentOrdersOrderDetailsLayoutClientName = 2131231721;
			
			public const int SentOrdersOrderDetailsLayoutList = 2131231722;
			
			public const int SentOrdersOrderDetailsLayoutOrderType = 2131231723;
			
			public const int SentOrdersOrderDetailsLayoutShipdate = 2131231724;
			
			public const int SentOrdersOrderDetailsLayoutTotal = 2131231725;
			
			public const int SentOrdersOrdersInPackageCellLayoutAmount = 2131231726;
			
			public const int SentOrdersOrdersInPackageCellLayoutClientName = 2131231727;
			
			public const int SentOrdersOrdersInPackageCellLayoutOrderType = 2131231728;
			
			public const int SentOrdersOrdersInPackageOrderList = 2131231729;
			
			public const int SentOrdersOrdersInPackageSendPackage = 2131231730;
			
			public const int SentOrdersOrdersListCellLayoutComments = 2131231731;
			
			public const int SentOrdersOrdersListCellLayoutPrice = 2131231732;
			
			public const int SentOrdersOrdersListCellLayoutProductName = 2131231733;
			
			public const int SentOrdersOrdersListCellLayoutQty = 2131231734;
			
			public const int SentOrdersOrdersListCellLayoutTotal = 2131231735;
			
			public const int sentorderspackagesactivitylayoutlistview = 2131232422;
			
			public const int sentordersSearchBar = 2131232419;
			
			public const int sentpaymentsSearchBar = 2131232423;
			
			/// <summary>
			/// Capitals-only names sort first among the S names: SHIFT 2131231650, SI 2131231651,
			/// SYM 2131231652, then SalesButton 2131231653.
			/// </summary>
			public const int SHIFT = 2131231650;
			
			public const int ShipDate = 2131231736;
			
			public const int shortcut = 2131232424;
			
			public const int showCustom = 2131232425;
			
			public const int showHome = 2131232426;
			
			public const int showTitle = 2131232427;
			
			public const int SI = 2131231651;
			
			public const int signature_canvas = 2131232428;
			
			public const int signature_line = 2131232429;
			
			public const int signature_prompt = 2131232430;
			
			public const int SimpleSalesHistoryCellLayoutDate = 2131231737;
			
			public const int SimpleSalesHistoryCellLayoutPrice = 2131231738;
			
			public const int SimpleSalesHistoryCellLayoutSold = 2131231739;
			
			public const int SimpleSalesHistoryCellLayoutSoldLabel = 2131231740;
			
			public const int smallLabel = 2131232431;
			
			public const int snackbar_action = 2131232432;
			
			public const int snackbar_text = 2131232433;
			
			public const int snap = 2131232434;
			
			public const int snapMargins = 2131232435;
			
			public const int SoldByWeight = 2131231741;
			
			public const int sortButton = 2131232436;
			
			public const int SortBy = 2131231742;
			
			/// <summary>
			/// space1 (2131232437) and Space1 (2131231743) are separate constants, one in each run.
			/// </summary>
			public const int space1 = 2131232437;
			
			public const int Space1 = 2131231743;
			
			public const int space2 = 2131232438;
			
			public const int space3 = 2131232439;
			
			public const int spaceId1 = 2131232440;
			
			public const int spacer = 2131232441;
			
			public const int spinner1 = 2131232442;
			
			public const int split_action_bar = 2131232443;
			
			public const int src_atop = 2131232444;
			
			public const int src_in = 2131232445;
			
			public const int src_over = 2131232446;
			
			public const int standard = 2131232447;
			
			public const int standard_spinner_format = 2131232448;
			
			public const int start = 2131232449;
			
			public const int StartedDate = 2131231744;
			
			public const int status_bar_latest_event_content = 2131232450;
			
			public const int Stays = 2131231745;
			
			public const int StaysLayout = 2131231746;
			
			/// <summary>
			/// Step1Next, Step2Next and Step3Next are consecutive at 2131231747 to 2131231749, so
			/// their values happen to follow the step digit.
			/// </summary>
			public const int Step1Next = 2131231747;
			
			public const int Step2Next = 2131231748;
			
			public const int Step3Next = 2131231749;
			
			public const int StopTV = 2131231750;
			
			public const int stretch = 2131232451;
			
			public const int submenuarrow = 2131232452;
			
			public const int submit_area = 2131232453;
			
			/// <summary>
			/// Subtotal holds 2131231752 and SubTotal holds 2131231751. 'T' &lt; 't' gives SubTotal
			/// the lower value even though it is declared second.
			/// </summary>
			public const int Subtotal = 2131231752;
			
			public const int SubTotal = 2131231751;
			
			public const int SurveyCellLinearLayout = 2131231753;
			
			public const int SurveyCellQuestion = 2131231754;
			
			/// <summary>
			/// surveyCheckboxNO (2131232454) and surveyCheckboxYES (2131232455) are lowercase and
			/// far from the uppercase SurveyCell, SurveyListView and SurveyView constants.
			/// </summary>
			public const int surveyCheckboxNO = 2131232454;
			
			public const int surveyCheckboxYES = 2131232455;
			
			public const int SurveyListView = 2131231755;
			
			public const int surveyLiteCancelButton = 2131232456;
			
			public const int surveyLiteSaveButton = 2131232457;
			
			public const int SurveyView = 2131231756;
			
			public const int switchShowAll = 2131232458;
			
			public const int switchTextHelp = 2131232459;
			
			public const int SYM = 2131231652;
			
			public const int tabIcon = 2131232460;
			
			public const int tabMode = 2131232461;
			
			public const int tabText = 2131232462;
			
			public const int tag_transition_group = 2131232463;
			
			public const int tag_unhandled_key_event_manager = 2131232464;
			
			public const int tag_unhandled_key_listeners = 2131232465;
			
			/// <summary>
			/// TakeImgButton (2131231759) comes after TOFF (2131231757) and TON (2131231758), which
			/// are listed much later, because capitals sort before 'a'.
			/// </summary>
			public const int TakeImgButton = 2131231759;
			
			public const int Tax = 2131231760;
			
			public const int TaxRateET = 2131231761;
			
			public const int TaxRateLayout = 2131231762;
			
			public const int TemplateAddButtonComment = 2131231763;
			
			public const int TemplateAddButtonFreeItem = 2131231764;
			
			public const int TemplateAddButtonLot = 2131231765;
			
			public const int TemplateAddButtonLotLayout = 2131231766;
			
			public const int TemplateAddButtonPrice = 2131231767;
			
			public const int TemplateAddButtonPriceLayout = 2131231768;
			
			public const int TemplateAddButtonProductLot = 2131231769;
			
			public const int TemplateAddButtonProductLotLayout = 2131231770;
			
			public const int TemplateAddButtonQty = 2131231771;
			
			public const int TemplateAddButtonQtyLabel = 2131231772;
			
			public const int TemplateAddButtonUoM = 2131231773;
			
			public const int TemplateAddButtonUoMLayout = 2131231774;
			
			public const int TemplateAllowance = 2131231775;
			
			public const int TemplateAvgQty = 2131231776;
			
			/// <summary>
			/// The TemplateByDep constants fill 2131231777 to 2131231801 in ordinal order of their
			/// suffixes, from Categories to UsedQty.
			/// </summary>
			public const int TemplateByDepCategories = 2131231777;
			
			public const int TemplateByDepClient = 2131231778;
			
			public const int TemplateByDepCountedQty = 2131231779;
			
			public const int TemplateByDepDelete = 2131231780;
			
			public const int TemplateByDepDepartment = 2131231781;
			
			public const int TemplateByDepDiscount = 2131231782;
			
			public const int TemplateByDepDone = 2131231783;
			
			public const int TemplateByDepItemsList = 2131231784;
			
			public const int TemplateByDepLastCountedDate = 2131231785;
			
			public const int TemplateByDepLastDelDate = 2131231786;
			
			public const int TemplateByDepLastDelQty = 2131231787;
			
			public const int TemplateByDepLastDepCountedQty = 2131231788;
			
			public const int TemplateByDepLines = 2131231789;
			
			public const int TemplateByDepNewParQty = 2131231790;
			
			public const int TemplateByDepOrderQty = 2131231791;
			
			public const int TemplateByDepParQty = 2131231792;
			
			public const int TemplateByDepPrice = 2131231793;
			
			public const int TemplateByDepProductName = 2131231794;
			
			public const int TemplateByDepProducts = 2131231795;
			
			public const int TemplateByDepSearch = 2131231796;
			
			public const int TemplateByDepShipDate = 2131231797;
			
			public const int TemplateByDepSubtotal = 2131231798;
			
			public const int TemplateByDepTax = 2131231799;
			
			public const int TemplateByDepTotal = 2131231800;
			
			public const int TemplateByDepUsedQty = 2131231801;
			
			public const int TemplateHistory1 = 2131231802;
			
			public const int TemplateHistory2 = 2131231803;
			
			public const int TemplateLot = 2131231804;
			
			public const int TemplateMoreHide = 2131231805;
			
			public const int TemplateOnHand = 2131231806;
			
			public const int TemplatePrice = 2131231807;
			
			public const int TemplateProductName = 2131231808;
			
			public const int TemplateQty = 2131231809;
			
			public const int TemplateRestHistory = 2131231810;
			
			public const int TemplateSpace = 2131231811;
			
			public const int TemplateTotalWeight = 2131231812;
			
			public const int TemplateUoM = 2131231813;
			
			public const int Term = 2131231814;
			
			public const int termsAndConditionsButton = 2131232466;
			
			public const int termsAndConditionsText = 2131232467;
			
			/// <summary>
			/// text (2131232468) and text2 (2131232469) precede textSpacerNoButtons (2131232470),
			/// because '2' &lt; 'S'.
			/// </summary>
			public const int text = 2131232468;
			
			public const int text2 = 2131232469;
			
			/// <summary>
			/// textinput_counter holds 2131232508, one above text_input_password_toggle
			/// (2131232507), because '_' &lt; 'i' after "text".
			/// </summary>
			public const int textinput_counter = 2131232508;
			
			public const int textinput_error = 2131232509;
			
			public const int textinput_helper_text = 2131232510;
			
			public const int textSpacerNoButtons = 2131232470;
			
			public const int textSpacerNoTitle = 2131232471;
			
			public const int textStart = 2131232472;
			
			/// <summary>
			/// textView1 (2131232473) is followed by textView10 (2131232474), textView12 and on
			/// through textView17 (2131232480). Only then comes textView2 (2131232481), because the
			/// suffix digits compare as text.
			/// </summary>
			public const int textView1 = 2131232473;
			
			public const int textView10 = 2131232474;
			
			public const int textView12 = 2131232475;
			
			public const int textView13 = 2131232476;
			
			public const int textView14 = 2131232477;
			
			public const int textView15 = 2131232478;
			
			public const int textView16 = 2131232479;
			
			public const int textView17 = 2131232480;
			
			public const int textView2 = 2131232481;
			
			public const int textView20 = 2131232482;
			
			public const int textView27 = 2131232483;
			
			public const int textView3 = 2131232484;
			
			public const int textView4 = 2131232485;
			
			public const int textView5 = 2131232486;
			
			public const int textView50 = 2131232487;
			
			public const int textView51 = 2131232488;
			
			public const int textView52 = 2131232489;
			
			public const int textView53 = 2131232490;
			
			public const int textView6 = 2131232491;
			
			public const int textView7 = 2131232492;
			
			public const int textView8 = 2131232493;
			
			public const int textView9 = 2131232494;
			
			/// <summary>
			/// textViewAllowance holds 2131232495, after textView9 (2131232494), because digits
			/// sort before uppercase letters.
			/// </summary>
			public const int textViewAllowance = 2131232495;
			
			public const int textViewListPrice = 2131232496;
			
			public const int textViewLotExp = 2131232497;
			
			public const int textViewLotNumber1 = 2131232498;
			
			public const int textViewLotNumber2 = 2131232499;
			
			public const int textViewLspSpace = 2131232500;
			
			public const int textViewPrice = 2131232501;
			
			public const int textViewReasonText = 2131232502;
			
			public const int textViewTotal = 2131232503;
			
			public const int textViewUoM = 2131232504;
			
			/// <summary>
			/// textView_8 (2131232505) and textView_81 (2131232506) come after textViewUoM
			/// (2131232504) because '_' (0x5F) sorts above every uppercase letter.
			/// </summary>
			public const int textView_8 = 2131232505;
			
			public const int textView_81 = 2131232506;
			
			public const int text_input_password_toggle = 2131232507;
			
			/// <summary>
			/// time (2131232511) precedes timeSheetClockIn (2131232512). The timeSheet constants
			/// end at 2131232520, before the timesheet ones.
			/// </summary>
			public const int time = 2131232511;
			
			/// <summary>
			/// timesheetCellDuration holds 2131232521, after every timeSheet name, because 'S' &lt;
			/// 's' after "time".
			/// </summary>
			public const int timesheetCellDuration = 2131232521;
			
			public const int timesheetCellEndTime = 2131232522;
			
			/// <summary>
			/// timesheetcelllayout holds 2131232525, after timesheetCustomerName (2131232524),
			/// because lowercase 'c' follows uppercase 'C'.
			/// </summary>
			public const int timesheetcelllayout = 2131232525;
			
			public const int timesheetCellStartTime = 2131232523;
			
			public const int timeSheetClockIn = 2131232512;
			
			public const int timeSheetClockOut = 2131232513;
			
			public const int timesheetCustomerName = 2131232524;
			
			public const int timeSheetEndBreak = 2131232514;
			
			public const int timeSheetListView = 2131232515;
			
			public const int timeSheetMenu = 2131232516;
			
			public const int timeSheetStartBreak = 2131232517;
			
			public const int timeSheetTextSessionDuration = 2131232518;
			
			public const int timeSheetTextSessionGreeting = 2131232519;
			
			public const int timeSheetTextSessionInfo = 2131232520;
			
			/// <summary>
			/// title (2131232526), titleDividerNoCustom (2131232527) and title_template
			/// (2131232528) are ordered with 'D' &lt; '_'.
			/// </summary>
			public const int title = 2131232526;
			
			public const int titleDividerNoCustom = 2131232527;
			
			public const int title_template = 2131232528;
			
			/// <summary>
			/// TOFF (2131231757) and TON (2131231758) sort before TakeImgButton because 'O' &lt;
			/// 'a'.
			/// </summary>
			public const int TOFF = 2131231757;
			
			public const int TON = 2131231758;
			
			public const int top = 2131232529;
			
			public const int topPanel = 2131232530;
			
			/// <summary>
			/// Total through Total4 are 2131231815 to 2131231819. TotalAmount follows at
			/// 2131231820.
			/// </summary>
			public const int Total = 2131231815;
			
			public const int Total1 = 2131231816;
			
			public const int Total2 = 2131231817;
			
			public const int Total3 = 2131231818;
			
			public const int Total4 = 2131231819;
			
			public const int TotalAmount = 2131231820;
			
			/// <summary>
			/// totalAmountLabel (2131232531) and TotalAmount (2131231820) are different constants.
			/// The lowercase totalLayout and totalLoadOrder follow at 2131232532 and 2131232533.
			/// </summary>
			public const int totalAmountLabel = 2131232531;
			
			public const int TotalAvgWeight = 2131231821;
			
			public const int TotalCost = 2131231822;
			
			public const int totalLayout = 2131232532;
			
			public const int totalLoadOrder = 2131232533;
			
			public const int TotalQty = 2131231823;
			
			public const int TotalQtyLabel = 2131231824;
			
			public const int TotalQtyLayout = 2131231825;
			
			public const int TotalWeight = 2131231826;
			
			public const int TotalWeightLayout = 2131231827;
			
			public const int touch_outside = 2131232534;
			
			/// <summary>
			/// TransactionSection holds 2131231834, after the TransReport block (2131231828 to
			/// 2131231833), because 'R' &lt; 'a' after "Trans".
			/// </summary>
			public const int TransactionSectionCheckBox = 2131231834;
			
			public const int TransactionSectionClientName = 2131231835;
			
			public const int TransactionSectionMainLayout = 2131231836;
			
			/// <summary>
			/// The lowercase transfer constants (2131232535 to 2131232538) are separate from the
			/// uppercase TransferOff, TransferOn and TransferOnOffCellLayout constants, which start
			/// at 2131231837.
			/// </summary>
			public const int transferDeleteDocument = 2131232535;
			
			public const int transferMenuComment = 2131232536;
			
			public const int transferMenuSendByEmail = 2131232537;
			
			/// <summary>
			/// TransferOff (2131231837) precedes TransferOn (2131231838) because 'f' &lt; 'n'.
			/// TransferOnOffCellLayoutAddLot follows at 2131231839.
			/// </summary>
			public const int TransferOff = 2131231837;
			
			public const int TransferOn = 2131231838;
			
			public const int TransferOnOffCellLayoutAddLot = 2131231839;
			
			public const int TransferOnOffCellLayoutAddQty = 2131231840;
			
			public const int TransferOnOffCellLayoutLeftWith = 2131231841;
			
			public const int TransferOnOffCellLayoutLots = 2131231842;
			
			public const int TransferOnOffCellLayoutName = 2131231843;
			
			public const int TransferOnOffCellLayoutOnHand = 2131231844;
			
			public const int TransferOnOffCellLayoutPrice = 2131231845;
			
			public const int TransferOnOffCellLayoutUoM = 2131231846;
			
			public const int transferSubmit = 2131232538;
			
			/// <summary>
			/// The transition_ constants are 2131232539 to 2131232543. transmitCheckDigit follows
			/// at 2131232544 because 'i' &lt; 'm'.
			/// </summary>
			public const int transition_current_scene = 2131232539;
			
			public const int transition_layout_save = 2131232540;
			
			public const int transition_position = 2131232541;
			
			public const int transition_scene_layoutid_cache = 2131232542;
			
			public const int transition_transform = 2131232543;
			
			public const int transmitCheckDigit = 2131232544;
			
			public const int TransReportClientAddr = 2131231828;
			
			public const int TransReportFromDate = 2131231829;
			
			public const int TransReportOnlyBills = 2131231830;
			
			public const int TransReportOnlyFinals = 2131231831;
			
			public const int TransReportRun = 2131231832;
			
			public const int TransReportToDate = 2131231833;
			
			/// <summary>
			/// truckInventory (2131232545) and TruckOH (2131231847) differ in first-letter case and
			/// belong to separate runs.
			/// </summary>
			public const int truckInventory = 2131232545;
			
			public const int TruckOH = 2131231847;
			
			public const int txtResult = 2131232546;
			
			public const int Type = 2131231848;
			
			public const int TypeNumber = 2131231849;
			
			public const int uniform = 2131232547;
			
			/// <summary>
			/// UnitOfMeasure (2131231850) precedes UoM (2131231851) because 'n' &lt; 'o'.
			/// </summary>
			public const int UnitOfMeasure = 2131231850;
			
			public const int unlabeled = 2131232548;
			
			/// <summary>
			/// UoM (2131231851), UoMButton (2131231852), UoMLayout (2131231853) and UoMSpinner
			/// (2131231854) come before UomAdvancedText (2131231855) and UomSpinnerLayout
			/// (2131231856) because 'M' &lt; 'm'.
			/// </summary>
			public const int UoM = 2131231851;
			
			public const int UomAdvancedText = 2131231855;
			
			public const int UoMButton = 2131231852;
			
			public const int UoMLayout = 2131231853;
			
			public const int UoMSpinner = 2131231854;
			
			public const int UomSpinnerLayout = 2131231856;
			
			public const int up = 2131232549;
			
			public const int updateinventoryclear = 2131232550;
			
			public const int updateinventoryemail = 2131232551;
			
			/// <summary>
			/// useLogo (2131232552) and useVRSwitch (2131232553) are lowercase. UseLSP is uppercase
			/// at 2131231857.
			/// </summary>
			public const int useLogo = 2131232552;
			
			public const int UseLSP = 2131231857;
			
			public const int useVRSwitch = 2131232553;
			
			/// <summary>
			/// The ViewImagesLayout and ViewPrintInventory constants fill 2131231858 to 2131231868,
			/// just below VoidButton.
			/// </summary>
			public const int ViewImagesLayoutList = 2131231858;
			
			public const int ViewImagesLayoutPreview = 2131231859;
			
			public const int ViewMap = 2131231860;
			
			public const int ViewPrintInventoryActivityLayoutAmount = 2131231861;
			
			public const int ViewPrintInventoryActivityLayoutList = 2131231862;
			
			public const int ViewPrintInventoryActivityLayoutPrint = 2131231863;
			
			public const int ViewPrintInventoryActivityLayoutQty = 2131231864;
			
			public const int ViewPrintInventoryActivityLayoutSearch = 2131231865;
			
			public const int ViewPrintInventoryCellLayoutLots = 2131231866;
			
			public const int ViewPrintInventoryCellLayoutQty = 2131231867;
			
			public const int ViewPrintInventoryCellProduct = 2131231868;
			
			public const int view_offset_helper = 2131232554;
			
			public const int visible = 2131232555;
			
			/// <summary>
			/// VoidButton holds 2131231869, the highest value in the uppercase run. The lowercase
			/// run starts at the next integer.
			/// </summary>
			public const int VoidButton = 2131231869;
			
			/// <summary>
			/// white_bold_text (2131232556) is the lowercase counterpart in naming to
			/// black_bold_text (2131231951). The values are unrelated.
			/// </summary>
			public const int white_bold_text = 2131232556;
			
			public const int wholeLayout = 2131232557;
			
			public const int wide = 2131232558;
			
			public const int withText = 2131232559;
			
			/// <summary>
			/// wrap_content holds 2131232560, the largest value in the class. Any new constant
			/// would get a number that fits the ordinal pattern, so values after its insertion
			/// point could shift.
			/// </summary>
			public const int wrap_content = 2131232560;
		}
	}
}
#pragma warning restore 1591
