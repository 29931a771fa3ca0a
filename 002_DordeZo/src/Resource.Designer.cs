namespace DordeZo
{
	/// <summary>
	/// Application resources
	/// </summary>
	public partial class Resource
	{
		public partial class Id
		{
			static Id()
			{
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}

			private Id()
			{
			}
		}

		public partial class Integer
		{
			// aapt resource value: 0x7f090000

			public const int abc_config_activityDefaultDur = 2131296256;

			// aapt resource value: 0x7f090001

			public const int abc_config_activityShortDur = 2131296257;

			// aapt resource value: 0x7f090002
			public const int app_bar_elevation_anim_duration = 2131296258;

			// aapt resource value: 0x7f090003
			public const int bottom_sheet_slide_duration = 2131296259;

			// aapt resource value: 0x7f090004
			public const int cancel_button_image_alpha = 2131296260;

			// aapt resource value: 0x7f090005
			public const int config_tooltipAnimTime = 2131296261;

			// aapt resource value: 0x7f090006
			public const int design_snackbar_text_max_lines = 2131296262;

			// aapt resource value: 0x7f090007
			public const int design_tab_indicator_anim_duration_ms = 2131296263;

			// aapt resource value: 0x7f090008
			public const int google_play_services_version = 2131296264;

			// aapt resource value: 0x7f090009
			public const int hide_password_duration = 2131296265;

			// aapt resource value: 0x7f09000a
			public const int mtrl_btn_anim_delay_ms = 2131296266;

			// aapt resource value: 0x7f09000b
			public const int mtrl_btn_anim_duration_ms = 2131296267;

			// aapt resource value: 0x7f09000c
			public const int mtrl_chip_anim_duration = 2131296268;

			// aapt resource value: 0x7f09000d
			public const int mtrl_tab_indicator_anim_duration_ms = 2131296269;

			// aapt resource value: 0x7f09000e
			public const int show_password_duration = 2131296270;

			// aapt resource value: 0x7f09000f
			public const int status_bar_notification_info_maxnum = 2131296271;

			static Integer()
			{
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}

			private Integer()
			{
			}
		}

		public partial class Interpolator
		{
			// aapt resource value: 0x7f0a0000
			public const int mtrl_fast_out_linear_in = 2131361792;

			// aapt resource value: 0x7f0a0001
			public const int mtrl_fast_out_slow_in = 2131361793;

			// aapt resource value: 0x7f0a0002
			public const int mtrl_linear = 2131361794;

			// aapt resource value: 0x7f0a0003
			public const int mtrl_linear_out_slow_in = 2131361795;

			static Interpolator()
			{
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}

			private Interpolator()
			{
			}
		}

		public partial class Layout
		{
			// aapt resource value: 0x7f0b0000
			public const int abc_action_bar_title_item = 2131427328;

			// aapt resource value: 0x7f0b0001
			public const int abc_action_bar_up_container = 2131427329;

			// aapt resource value: 0x7f0b0002
			public const int abc_action_menu_item_layout = 2131427330;

			// aapt resource value: 0x7f0b0003
			public const int abc_action_menu_layout = 2131427331;

			// aapt resource value: 0x7f0b0004
			public const int abc_action_mode_bar = 2131427332;

			// aapt resource value: 0x7f0b0005
			public const int abc_action_mode_close_item_material = 2131427333;

			// aapt resource value: 0x7f0b0006
			public const int abc_activity_chooser_view = 2131427334;

			// aapt resource value: 0x7f0b0007
			public const int abc_activity_chooser_view_list_item = 2131427335;

			// aapt resource value: 0x7f0b0008
			public const int abc_alert_dialog_button_bar_material = 2131427336;

			// aapt resource value: 0x7f0b0009
			public const int abc_alert_dialog_material = 2131427337;

			// aapt resource value: 0x7f0b000a
			public const int abc_alert_dialog_title_material = 2131427338;

			// aapt resource value: 0x7f0b000b
			public const int abc_cascading_menu_item_layout = 2131427339;

			// aapt resource value: 0x7f0b000c
			public const int abc_dialog_title_material = 2131427340;

			// aapt resource value: 0x7f0b000d
			public const int abc_expanded_menu_layout = 2131427341;

			// aapt resource value: 0x7f0b000e
			public const int abc_list_menu_item_checkbox = 2131427342;

			// aapt resource value: 0x7f0b000f
			public const int abc_list_menu_item_icon = 2131427343;

			// aapt resource value: 0x7f0b0010
			public const int abc_list_menu_item_layout = 2131427344;

			// aapt resource value: 0x7f0b0011
			public const int abc_list_menu_item_radio = 2131427345;

			// aapt resource value: 0x7f0b0012
			public const int abc_popup_menu_header_item_layout = 2131427346;

			// aapt resource value: 0x7f0b0013
			public const int abc_popup_menu_item_layout = 2131427347;

			// aapt resource value: 0x7f0b0014
			public const int abc_screen_content_include = 2131427348;

			// aapt resource value: 0x7f0b0015
			public const int abc_screen_simple = 2131427349;

			// aapt resource value: 0x7f0b0016
			public const int abc_screen_simple_overlay_action_mode = 2131427350;

			// aapt resource value: 0x7f0b0017
			public const int abc_screen_toolbar = 2131427351;

			// aapt resource value: 0x7f0b0018
			public const int abc_search_dropdown_item_icons_2line = 2131427352;

			// aapt resource value: 0x7f0b0019
			public const int abc_search_view = 2131427353;

			// aapt resource value: 0x7f0b001a
			public const int abc_select_dialog_material = 2131427354;

			// aapt resource value: 0x7f0b001b
			public const int abc_tooltip = 2131427355;

			// aapt resource value: 0x7f0b001c
			public const int acceptInventoryLayout = 2131427356;

			// aapt resource value: 0x7f0b001d
			public const int acceptLoadCellLayout = 2131427357;

			// aapt resource value: 0x7f0b001e
			public const int acceptLoadLayout = 2131427358;

			// aapt resource value: 0x7f0b001f
			public const int addclientactivitylayout = 2131427359;

			// aapt resource value: 0x7f0b0020
			public const int additemactivitylayout = 2131427360;

			// aapt resource value: 0x7f0b0021
			public const int advancedCatalogCellLayout = 2131427361;

			// aapt resource value: 0x7f0b0022
			public const int advancedCatalogLayout = 2131427362;

			// aapt resource value: 0x7f0b0023
			public const int advancedCatalogQtyEditLayout = 2131427363;

			// aapt resource value: 0x7f0b0024
			public const int advancedCatalogSubcellLayout = 2131427364;

			// aapt resource value: 0x7f0b0025
			public const int advancedCategoryLayout = 2131427365;

			// aapt resource value: 0x7f0b0026
			public const int advancedTemplateLayout = 2131427366;

			// aapt resource value: 0x7f0b0027
			public const int advancedTotalsHeaderLayout = 2131427367;

			// aapt resource value: 0x7f0b0028
			public const int quavaniaadditemactivitylayout = 2131427368;

			// aapt resource value: 0x7f0b0029
			public const int asd = 2131427369;

			// aapt resource value: 0x7f0b002a
			public const int assetTrackingCellLayout = 2131427370;

			// aapt resource value: 0x7f0b002b
			public const int assetTrackingLayout = 2131427371;

			// aapt resource value: 0x7f0b002c
			public const int assetTrackingValueEnterLayout = 2131427372;

			// aapt resource value: 0x7f0b002d
			public const int barcodeReaderLayout = 2131427373;

			// aapt resource value: 0x7f0b002e
			public const int batchDepartments = 2131427374;

			// aapt resource value: 0x7f0b002f
			public const int batchlayout = 2131427375;

			// aapt resource value: 0x7f0b0030
			public const int BillToAddressLayout = 2131427376;

			// aapt resource value: 0x7f0b0031
			public const int black_bold_text = 2131427377;

			// aapt resource value: 0x7f0b0032
			public const int brilenix_catalogProductSectionLayout = 2131427378;

			// aapt resource value: 0x7f0b0033
			public const int browser_actions_context_menu_page = 2131427379;

			// aapt resource value: 0x7f0b0034
			public const int browser_actions_context_menu_row = 2131427380;

			// aapt resource value: 0x7f0b0035
			public const int miveTraCellLayout = 2131427381;

			// aapt resource value: 0x7f0b0036
			public const int caseInOutLayout = 2131427382;

			// aapt resource value: 0x7f0b0037
			public const int catalogAddLayout = 2131427383;

			// aapt resource value: 0x7f0b0038
			public const int catalogImageCellLayout = 2131427384;

			// aapt resource value: 0x7f0b0039
			public const int catalogProductSectionLayout = 2131427385;

			// aapt resource value: 0x7f0b003a
			public const int catalogSubListCell = 2131427386;

			// aapt resource value: 0x7f0b003b
			public const int categoriesactivitylayout = 2131427387;

			// aapt resource value: 0x7f0b003c
			public const int censoDeEnvasesCellLayout = 2131427388;

			// aapt resource value: 0x7f0b003d
			public const int censoDeEnvasesLayout = 2131427389;

			// aapt resource value: 0x7f0b003e
			public const int changepasswordlayout = 2131427390;

			// aapt resource value: 0x7f0b003f
			public const int changeQtyLayout = 2131427391;

			// aapt resource value: 0x7f0b0040
			public const int checkinventoryactivitylayout = 2131427392;

			// aapt resource value: 0x7f0b0041
			public const int checkinventorycelllayout = 2131427393;

			// aapt resource value: 0x7f0b0042
			public const int clientDailyPLHistory = 2131427394;

			// aapt resource value: 0x7f0b0043
			public const int clientDailyPLHistoryCell = 2131427395;

			// aapt resource value: 0x7f0b0044
			public const int clientdetailsactivitylayout = 2131427396;

			// aapt resource value: 0x7f0b0045
			public const int clientDetailsCellLayout = 2131427397;

			// aapt resource value: 0x7f0b0046
			public const int clientfragmentcellicon = 2131427398;

			// aapt resource value: 0x7f0b0047
			public const int clientfragmentcellnoicon = 2131427399;

			// aapt resource value: 0x7f0b0048
			public const int clientinvoicescelllayout = 2131427400;

			// aapt resource value: 0x7f0b0049
			public const int clientPhotoLayout = 2131427401;

			// aapt resource value: 0x7f0b004a
			public const int clientsfragmentlayout = 2131427402;

			// aapt resource value: 0x7f0b004b
			public const int clientsListGrouped = 2131427403;

			// aapt resource value: 0x7f0b004c
			public const int collapseItemList = 2131427404;

			// aapt resource value: 0x7f0b004d
			public const int collapseSubItem = 2131427405;

			// aapt resource value: 0x7f0b004e
			public const int collapseSubListView = 2131427406;

			// aapt resource value: 0x7f0b004f
			public const int commissionreportlayout = 2131427407;

			// aapt resource value: 0x7f0b0050
			public const int configurationDialogLayout = 2131427408;

			// aapt resource value: 0x7f0b0051
			public const int configurationlayout = 2131427409;

			// aapt resource value: 0x7f0b0052
			public const int consAdjCellLayout = 2131427410;

			// aapt resource value: 0x7f0b0053
			public const int consAdjLayout = 2131427411;

			// aapt resource value: 0x7f0b0054
			public const int consBatteryLayout = 2131427412;

			// aapt resource value: 0x7f0b0055
			public const int consigmentLot = 2131427413;

			// aapt resource value: 0x7f0b0056
			public const int consignmentactivitylayout = 2131427414;

			// aapt resource value: 0x7f0b0057
			public const int consignmentcelllayout = 2131427415;

			// aapt resource value: 0x7f0b0058
			public const int consignmentLotRow = 2131427416;

			// aapt resource value: 0x7f0b0059
			public const int creditsectionactivitylayout = 2131427417;

			// aapt resource value: 0x7f0b005a
			public const int cycleCountCellLayout = 2131427418;

			// aapt resource value: 0x7f0b005b
			public const int cycleCountLayout = 2131427419;

			// aapt resource value: 0x7f0b005c
			public const int delivCheckingLineLayout = 2131427420;

			// aapt resource value: 0x7f0b005d
			public const int deliveryCheckingLayout = 2131427421;

			// aapt resource value: 0x7f0b005e
			public const int design_bottom_navigation_item = 2131427422;

			// aapt resource value: 0x7f0b005f
			public const int design_bottom_sheet_dialog = 2131427423;

			// aapt resource value: 0x7f0b0060
			public const int design_layout_snackbar = 2131427424;

			// aapt resource value: 0x7f0b0061
			public const int design_layout_snackbar_include = 2131427425;

			// aapt resource value: 0x7f0b0062
			public const int design_layout_tab_icon = 2131427426;

			// aapt resource value: 0x7f0b0063
			public const int design_layout_tab_text = 2131427427;

			// aapt resource value: 0x7f0b0064
			public const int design_menu_item_action_area = 2131427428;

			// aapt resource value: 0x7f0b0065
			public const int design_navigation_item = 2131427429;

			// aapt resource value: 0x7f0b0066
			public const int design_navigation_item_header = 2131427430;

			// aapt resource value: 0x7f0b0067
			public const int design_navigation_item_separator = 2131427431;

			// aapt resource value: 0x7f0b0068
			public const int design_navigation_item_subheader = 2131427432;

			// aapt resource value: 0x7f0b0069
			public const int design_navigation_menu = 2131427433;

			// aapt resource value: 0x7f0b006a
			public const int design_navigation_menu_item = 2131427434;

			// aapt resource value: 0x7f0b006b
			public const int design_text_input_password_icon = 2131427435;

			// aapt resource value: 0x7f0b006c
			public const int discountPerLineLayout = 2131427436;

			// aapt resource value: 0x7f0b006d
			public const int disolValuesLayout = 2131427437;

			// aapt resource value: 0x7f0b006e
			public const int dumplogfilelayout = 2131427438;

			// aapt resource value: 0x7f0b006f
			public const int EditTruckShipdateLayout = 2131427439;

			// aapt resource value: 0x7f0b0070
			public const int endinventoryactivitylayout = 2131427440;

			// aapt resource value: 0x7f0b0071
			public const int endofdaylayout = 2131427441;

			// aapt resource value: 0x7f0b0072
			public const int finalizebatchlayout = 2131427442;

			// aapt resource value: 0x7f0b0073
			public const int fullproductlistactivitylayout = 2131427443;

			// aapt resource value: 0x7f0b0074
			public const int fullTemplateCellForBill = 2131427444;

			// aapt resource value: 0x7f0b0075
			public const int fullTemplateCellLayout = 2131427445;

			// aapt resource value: 0x7f0b0076
			public const int fullTemplateLayout = 2131427446;

			// aapt resource value: 0x7f0b0077
			public const int mivinexConfigurationLayout = 2131427447;

			// aapt resource value: 0x7f0b0078
			public const int imageNameLayout = 2131427448;

			// aapt resource value: 0x7f0b0079
			public const int inventorymainactivitylayout = 2131427449;

			// aapt resource value: 0x7f0b007a
			public const int invFragmentCell = 2131427450;

			// aapt resource value: 0x7f0b007b
			public const int invFragmentSubCell = 2131427451;

			// aapt resource value: 0x7f0b007c
			public const int invoicecelllayout = 2131427452;

			// aapt resource value: 0x7f0b007d
			public const int invoicedetailsactivitylayout = 2131427453;

			// aapt resource value: 0x7f0b007e
			public const int invoicedetailscelllayout = 2131427454;

			// aapt resource value: 0x7f0b007f
			public const int invoiceSectionCellLayout = 2131427455;

			// aapt resource value: 0x7f0b0080
			public const int invoicesfragmentlayout = 2131427456;

			// aapt resource value: 0x7f0b0081
			public const int brivovexAddItemLayout = 2131427457;

			// aapt resource value: 0x7f0b0082
			public const int itemList = 2131427458;

			// aapt resource value: 0x7f0b0083
			public const int loadCatalogAddItem = 2131427459;

			// aapt resource value: 0x7f0b0084
			public const int loadorderlayout = 2131427460;

			// aapt resource value: 0x7f0b0085
			public const int loginConfigBottler = 2131427461;

			// aapt resource value: 0x7f0b0086
			public const int loginConfigLayout = 2131427462;

			// aapt resource value: 0x7f0b0087
			public const int loginFirstLayout = 2131427463;

			// aapt resource value: 0x7f0b0088
			public const int loginLayout = 2131427464;

			// aapt resource value: 0x7f0b0089
			public const int main = 2131427465;

			// aapt resource value: 0x7f0b008a
			public const int mainMenuLayout = 2131427466;

			// aapt resource value: 0x7f0b008b
			public const int manageDepartment = 2131427467;

			// aapt resource value: 0x7f0b008c
			public const int manageDepartmentCell = 2131427468;

			// aapt resource value: 0x7f0b008d
			public const int modifyOrderToAcceptInvLayout = 2131427469;

			// aapt resource value: 0x7f0b008e
			public const int mtrl_layout_snackbar = 2131427470;

			// aapt resource value: 0x7f0b008f
			public const int mtrl_layout_snackbar_include = 2131427471;

			// aapt resource value: 0x7f0b0090
			public const int needHelpLayout = 2131427472;

			// aapt resource value: 0x7f0b0091
			public const int newCensoDeEnvasesLayout = 2131427473;

			// aapt resource value: 0x7f0b0092
			public const int newClientdetailsLayout = 2131427474;

			// aapt resource value: 0x7f0b0093
			public const int newConsignmentCell = 2131427475;

			// aapt resource value: 0x7f0b0094
			public const int newCreateLotLayout = 2131427476;

			// aapt resource value: 0x7f0b0095
			public const int newEndingInvDetailsLayout = 2131427477;

			// aapt resource value: 0x7f0b0096
			public const int newInvoiceFragment = 2131427478;

			// aapt resource value: 0x7f0b0097
			public const int newLoadOrderCellLayout = 2131427479;

			// aapt resource value: 0x7f0b0098
			public const int newLoadOrderDetailLayout = 2131427480;

			// aapt resource value: 0x7f0b0099
			public const int newLoadOrderDetailsCellLayout = 2131427481;

			// aapt resource value: 0x7f0b009a
			public const int newLoadOrderLayout = 2131427482;

			// aapt resource value: 0x7f0b009b
			public const int newMainLayout = 2131427483;

			// aapt resource value: 0x7f0b009c
			public const int newPaymentFragCell = 2131427484;

			// aapt resource value: 0x7f0b009d
			public const int newPaymentFragmentLayout = 2131427485;

			// aapt resource value: 0x7f0b009e
			public const int newPaymentFragSubCell = 2131427486;

			// aapt resource value: 0x7f0b009f
			public const int newPreviouslyOrderedTemplateCellLayout = 2131427487;

			// aapt resource value: 0x7f0b00a0
			public const int newRouteReturnDetailsLayout = 2131427488;

			// aapt resource value: 0x7f0b00a1
			public const int newTemplateCellHistory = 2131427489;

			// aapt resource value: 0x7f0b00a2
			public const int newTemplateCellLayout = 2131427490;

			// aapt resource value: 0x7f0b00a3
			public const int newTemplateDetailDialog = 2131427491;

			// aapt resource value: 0x7f0b00a4
			public const int newTemplateDetailsAddDialog = 2131427492;

			// aapt resource value: 0x7f0b00a5
			public const int newTemplateDetailsCellLayout = 2131427493;

			// aapt resource value: 0x7f0b00a6
			public const int newTemplateDetailsLayout = 2131427494;

			// aapt resource value: 0x7f0b00a7
			public const int newTemplateLineLayout = 2131427495;

			// aapt resource value: 0x7f0b00a8
			public const int newTransactionsFragment = 2131427496;

			// aapt resource value: 0x7f0b00a9
			public const int newTransferCellLayout = 2131427497;

			// aapt resource value: 0x7f0b00aa
			public const int newTransferLayout = 2131427498;

			// aapt resource value: 0x7f0b00ab
			public const int newTransferSubcellLayout = 2131427499;

			// aapt resource value: 0x7f0b00ac
			public const int newTransFragmentCell = 2131427500;

			// aapt resource value: 0x7f0b00ad
			public const int newTransFragmentSection = 2131427501;

			// aapt resource value: 0x7f0b00ae
			public const int newTransFragmentSubcell = 2131427502;

			// aapt resource value: 0x7f0b00af
			public const int newViewSentOrdersLayout = 2131427503;

			// aapt resource value: 0x7f0b00b0
			public const int nonScannedProducts = 2131427504;

			// aapt resource value: 0x7f0b00b1
			public const int noServiceLayout = 2131427505;

			// aapt resource value: 0x7f0b00b2
			public const int notification_action = 2131427506;

			// aapt resource value: 0x7f0b00b3
			public const int notification_action_tombstone = 2131427507;

			// aapt resource value: 0x7f0b00b4
			public const int notification_media_action = 2131427508;

			// aapt resource value: 0x7f0b00b5
			public const int notification_media_cancel_action = 2131427509;

			// aapt resource value: 0x7f0b00b6
			public const int notification_template_big_media = 2131427510;

			// aapt resource value: 0x7f0b00b7
			public const int notification_template_big_media_custom = 2131427511;

			// aapt resource value: 0x7f0b00b8
			public const int notification_template_big_media_narrow = 2131427512;

			// aapt resource value: 0x7f0b00b9
			public const int notification_template_big_media_narrow_custom = 2131427513;

			// aapt resource value: 0x7f0b00ba
			public const int notification_template_custom_big = 2131427514;

			// aapt resource value: 0x7f0b00bb
			public const int notification_template_icon_group = 2131427515;

			// aapt resource value: 0x7f0b00bc
			public const int notification_template_lines_media = 2131427516;

			// aapt resource value: 0x7f0b00bd
			public const int notification_template_media = 2131427517;

			// aapt resource value: 0x7f0b00be
			public const int notification_template_media_custom = 2131427518;

			// aapt resource value: 0x7f0b00bf
			public const int notification_template_part_chronometer = 2131427519;

			// aapt resource value: 0x7f0b00c0
			public const int notification_template_part_time = 2131427520;

			// aapt resource value: 0x7f0b00c1
			public const int offercelllayout = 2131427521;

			// aapt resource value: 0x7f0b00c2
			public const int offersactivitylayout = 2131427522;

			// aapt resource value: 0x7f0b00c3
			public const int orderByDepartmentCell = 2131427523;

			// aapt resource value: 0x7f0b00c4
			public const int ordercommentslayout = 2131427524;

			// aapt resource value: 0x7f0b00c5
			public const int orderImageCellLayout = 2131427525;

			// aapt resource value: 0x7f0b00c6
			public const int orderImagesLayout = 2131427526;

			// aapt resource value: 0x7f0b00c7
			public const int orderinbatchcheckbox = 2131427527;

			// aapt resource value: 0x7f0b00c8
			public const int ordersfragmentcell = 2131427528;

			// aapt resource value: 0x7f0b00c9
			public const int ordersfragmentlayout = 2131427529;

			// aapt resource value: 0x7f0b00ca
			public const int ordersfragmentordercelllayout = 2131427530;

			// aapt resource value: 0x7f0b00cb
			public const int ordersignaturelayout = 2131427531;

			// aapt resource value: 0x7f0b00cc
			public const int parLevelCell = 2131427532;

			// aapt resource value: 0x7f0b00cd
			public const int paymentfragmentcelllayout = 2131427533;

			// aapt resource value: 0x7f0b00ce
			public const int paymentfragmentlayout = 2131427534;

			// aapt resource value: 0x7f0b00cf
			public const int paymentselectclientactivitylayout = 2131427535;

			// aapt resource value: 0x7f0b00d0
			public const int paymentsetvaluesactivitylayout = 2131427536;

			// aapt resource value: 0x7f0b00d1
			public const int paymentsetvaluesactivitylayoutinvoicecell = 2131427537;

			// aapt resource value: 0x7f0b00d2
			public const int previouslyorderedtemplateactivity = 2131427538;

			// aapt resource value: 0x7f0b00d3
			public const int previouslyorderedtemplatecelllayoutdelivery = 2131427539;

			// aapt resource value: 0x7f0b00d4
			public const int previouslyorderedtemplatecelllayoutnoinventory = 2131427540;

			// aapt resource value: 0x7f0b00d5
			public const int productcatalogimageactivitylayout = 2131427541;

			// aapt resource value: 0x7f0b00d6
			public const int productcatalogimagelayout = 2131427542;

			// aapt resource value: 0x7f0b00d7
			public const int productdetailsactivitylayout = 2131427543;

			// aapt resource value: 0x7f0b00d8
			public const int productdetailscelllayout = 2131427544;

			// aapt resource value: 0x7f0b00d9
			public const int productDetailsLayout = 2131427545;

			// aapt resource value: 0x7f0b00da
			public const int productDetailsSpinnerText = 2131427546;

			// aapt resource value: 0x7f0b00db
			public const int productimagelayout = 2131427547;

			// aapt resource value: 0x7f0b00dc
			public const int productlistactivitylayout = 2131427548;

			// aapt resource value: 0x7f0b00dd
			public const int productListCellLayout = 2131427549;

			// aapt resource value: 0x7f0b00de
			public const int projectionCellLayout = 2131427550;

			// aapt resource value: 0x7f0b00df
			public const int ProjectionSalesHistoryLayout = 2131427551;

			// aapt resource value: 0x7f0b00e0
			public const int quoteLayout = 2131427552;

			// aapt resource value: 0x7f0b00e1
			public const int receiveinventorycell = 2131427553;

			// aapt resource value: 0x7f0b00e2
			public const int receiveloadactivitylayout = 2131427554;

			// aapt resource value: 0x7f0b00e3
			public const int reportlayout = 2131427555;

			// aapt resource value: 0x7f0b00e4
			public const int resumeInventoryCellLayout = 2131427556;

			// aapt resource value: 0x7f0b00e5
			public const int resumeInventoryLayout = 2131427557;

			// aapt resource value: 0x7f0b00e6
			public const int resumeInventorySubCellLayout = 2131427558;

			// aapt resource value: 0x7f0b00e7
			public const int routereturnsactivitylayout = 2131427559;

			// aapt resource value: 0x7f0b00e8
			public const int routereturnscelllayout = 2131427560;

			// aapt resource value: 0x7f0b00e9
			public const int RoutingAddOrdersCellLayout = 2131427561;

			// aapt resource value: 0x7f0b00ea
			public const int RoutingAddOrdersLayout = 2131427562;

			// aapt resource value: 0x7f0b00eb
			public const int RoutingAddPOSCellLayout = 2131427563;

			// aapt resource value: 0x7f0b00ec
			public const int RoutingAddPOSLayout = 2131427564;

			// aapt resource value: 0x7f0b00ed
			public const int routingCellLayout = 2131427565;

			// aapt resource value: 0x7f0b00ee
			public const int RoutingLayout = 2131427566;

			// aapt resource value: 0x7f0b00ef
			public const int salesHistoryCellLayout = 2131427567;

			// aapt resource value: 0x7f0b00f0
			public const int salesHistoryLayout = 2131427568;

			// aapt resource value: 0x7f0b00f1
			public const int salesreportlayout = 2131427569;

			// aapt resource value: 0x7f0b00f2
			public const int scannerConfStep1 = 2131427570;

			// aapt resource value: 0x7f0b00f3
			public const int scannerConfStep2 = 2131427571;

			// aapt resource value: 0x7f0b00f4
			public const int scannerConfStep3 = 2131427572;

			// aapt resource value: 0x7f0b00f5
			public const int scannerConfStep4 = 2131427573;

			// aapt resource value: 0x7f0b00f6
			public const int scannerConfStep5 = 2131427574;

			// aapt resource value: 0x7f0b00f7
			public const int scannerConfStep6 = 2131427575;

			// aapt resource value: 0x7f0b00f8
			public const int searchBarLayout = 2131427576;

			// aapt resource value: 0x7f0b00f9
			public const int searchInLayout = 2131427577;

			// aapt resource value: 0x7f0b00fa
			public const int select_dialog_item_material = 2131427578;

			// aapt resource value: 0x7f0b00fb
			public const int select_dialog_multichoice_material = 2131427579;

			// aapt resource value: 0x7f0b00fc
			public const int select_dialog_singlechoice_material = 2131427580;

			// aapt resource value: 0x7f0b00fd
			public const int selectInvoiceCellLayout = 2131427581;

			// aapt resource value: 0x7f0b00fe
			public const int selectInvoicesLayout = 2131427582;

			// aapt resource value: 0x7f0b00ff
			public const int SelfServiceCatalogLayout = 2131427583;

			// aapt resource value: 0x7f0b0100
			public const int SelfServiceCategoriesLayout = 2131427584;

			// aapt resource value: 0x7f0b0101
			public const int SelfServiceCategoryCellLayout = 2131427585;

			// aapt resource value: 0x7f0b0102
			public const int SelfServiceCheckOutLayout = 2131427586;

			// aapt resource value: 0x7f0b0103
			public const int selfServiceClientCellLayout = 2131427587;

			// aapt resource value: 0x7f0b0104
			public const int SelfServiceClientListLayout = 2131427588;

			// aapt resource value: 0x7f0b0105
			public const int SelfServiceFilterOptionsLayout = 2131427589;

			// aapt resource value: 0x7f0b0106
			public const int SelfServiceQtyDialogLayout = 2131427590;

			// aapt resource value: 0x7f0b0107
			public const int SelfServiceTemplateAdvancedCellLayout = 2131427591;

			// aapt resource value: 0x7f0b0108
			public const int SelfServiceTemplateCellLayout = 2131427592;

			// aapt resource value: 0x7f0b0109
			public const int SelfServiceTemplateLayout = 2131427593;

			// aapt resource value: 0x7f0b010a
			public const int SelfServiceTemplateSubCellLayout = 2131427594;

			// aapt resource value: 0x7f0b010b
			public const int sentorderdetailcell = 2131427595;

			// aapt resource value: 0x7f0b010c
			public const int sentorderfootercell = 2131427596;

			// aapt resource value: 0x7f0b010d
			public const int sentorderheadercell = 2131427597;

			// aapt resource value: 0x7f0b010e
			public const int sentordersorderdetailslayout = 2131427598;

			// aapt resource value: 0x7f0b010f
			public const int sentordersordersinpackagecelllayout = 2131427599;

			// aapt resource value: 0x7f0b0110
			public const int sentordersordersinpackagelayout = 2131427600;

			// aapt resource value: 0x7f0b0111
			public const int sentordersorderslistcelllayout = 2131427601;

			// aapt resource value: 0x7f0b0112
			public const int sentorderspackagesactivitylayout = 2131427602;

			// aapt resource value: 0x7f0b0113
			public const int signature_pad_layout = 2131427603;

			// aapt resource value: 0x7f0b0114
			public const int simpleSalesHistoryCellLayout = 2131427604;

			// aapt resource value: 0x7f0b0115
			public const int smallItemTextLayout = 2131427605;

			// aapt resource value: 0x7f0b0116
			public const int support_simple_spinner_dropdown_item = 2131427606;

			// aapt resource value: 0x7f0b0117
			public const int surveyLiteCellLayout = 2131427607;

			// aapt resource value: 0x7f0b0118
			public const int surveyLiteLayout = 2131427608;

			// aapt resource value: 0x7f0b0119
			public const int tablayout = 2131427609;

			// aapt resource value: 0x7f0b011a
			public const int templateAddButtonLayout = 2131427610;

			// aapt resource value: 0x7f0b011b
			public const int templateByDepartmentCellLayout = 2131427611;

			// aapt resource value: 0x7f0b011c
			public const int templateByDepartmentLayout = 2131427612;

			// aapt resource value: 0x7f0b011d
			public const int termsandconditionsactivitylayout = 2131427613;

			// aapt resource value: 0x7f0b011e
			public const int Test1 = 2131427614;

			// aapt resource value: 0x7f0b011f
			public const int test12 = 2131427615;

			// aapt resource value: 0x7f0b0120
			public const int timeSheetCellLayout = 2131427616;

			// aapt resource value: 0x7f0b0121
			public const int timeSheetLayout = 2131427617;

			// aapt resource value: 0x7f0b0122
			public const int cytazoPreviousOrderTemplateLayout = 2131427618;

			// aapt resource value: 0x7f0b0123
			public const int cytazotemplatelayout = 2131427619;

			// aapt resource value: 0x7f0b0124
			public const int tommyadditemlayout = 2131427620;

			// aapt resource value: 0x7f0b0125
			public const int transactionSectionLayout = 2131427621;

			// aapt resource value: 0x7f0b0126
			public const int transferonoffcelllayout = 2131427622;

			// aapt resource value: 0x7f0b0127
			public const int transferonwithlotcell = 2131427623;

			// aapt resource value: 0x7f0b0128
			public const int transmissionReportLayout = 2131427624;

			// aapt resource value: 0x7f0b0129
			public const int viewImagesLayout = 2131427625;

			// aapt resource value: 0x7f0b012a
			public const int viewprintinventoryactivitylayout = 2131427626;

			// aapt resource value: 0x7f0b012b
			public const int viewprintinventorycelllayout = 2131427627;

			// aapt resource value: 0x7f0b012c
			public const int white_bold_text = 2131427628;

			static Layout()
			{
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}

			private Layout()
			{
			}
		}

		public partial class Menu
		{
			// aapt resource value: 0x7f0c0000
			public const int acceptOrdersMenu = 2131492864;

			// aapt resource value: 0x7f0c0001
			public const int batchDepMenu = 2131492865;

			// aapt resource value: 0x7f0c0002
			public const int clientdetailpresalemenu = 2131492866;

			// aapt resource value: 0x7f0c0003
			public const int clientDetailsBatch = 2131492867;

			// aapt resource value: 0x7f0c0004
			public const int clientDetailsMenu = 2131492868;

			// aapt resource value: 0x7f0c0005
			public const int configurationmenu = 2131492869;

			// aapt resource value: 0x7f0c0006
			public const int consignmentmenu = 2131492870;

			// aapt resource value: 0x7f0c0007
			public const int cycleCountMenu = 2131492871;

			// aapt resource value: 0x7f0c0008
			public const int dailyParLevelMenu = 2131492872;

			// aapt resource value: 0x7f0c0009
			public const int dumplog = 2131492873;

			// aapt resource value: 0x7f0c000a
			public const int endofdaymenu = 2131492874;

			// aapt resource value: 0x7f0c000b
			public const int invoicedetailmenu = 2131492875;

			// aapt resource value: 0x7f0c000c
			public const int invoicepaymentmenu = 2131492876;

			// aapt resource value: 0x7f0c000d
			public const int loadOrderMenu = 2131492877;

			// aapt resource value: 0x7f0c000e
			public const int mainMenu = 2131492878;

			// aapt resource value: 0x7f0c000f
			public const int navmenu = 2131492879;

			// aapt resource value: 0x7f0c0010
			public const int newLoadOrderMenu = 2131492880;

			// aapt resource value: 0x7f0c0011
			public const int newSelfServiceMenu = 2131492881;

			// aapt resource value: 0x7f0c0012
			public const int orderTemplateDetailMenu = 2131492882;

			// aapt resource value: 0x7f0c0013
			public const int paymentsetvaluesactivitymenu = 2131492883;

			// aapt resource value: 0x7f0c0014
			public const int presaleMenu = 2131492884;

			// aapt resource value: 0x7f0c0015
			public const int previouslyOrderedMenu = 2131492885;

			// aapt resource value: 0x7f0c0016
			public const int routeReturnMenu = 2131492886;

			// aapt resource value: 0x7f0c0017
			public const int selfServiceMenu = 2131492887;

			// aapt resource value: 0x7f0c0018
			public const int selfServiceOrderMenu = 2131492888;

			// aapt resource value: 0x7f0c0019
			public const int sendEmailMenu = 2131492889;

			// aapt resource value: 0x7f0c001a
			public const int sendLogMenu = 2131492890;

			// aapt resource value: 0x7f0c001b
			public const int transfermenu = 2131492891;

			// aapt resource value: 0x7f0c001c
			public const int updateinventory = 2131492892;

			static Menu()
			{
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}

			private Menu()
			{
			}
		}

		public partial class Mipmap
		{
			// aapt resource value: 0x7f0d0000
			public const int ic_launcher = 2131558400;

			// aapt resource value: 0x7f0d0001
			public const int ic_launcher_foreground = 2131558401;

			// aapt resource value: 0x7f0d0002
			public const int ic_launcher_round = 2131558402;

			static Mipmap()
			{
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}

			private Mipmap()
			{
			}
		}

		public partial class Raw
		{
			// aapt resource value: 0x7f0e0000
			public const int beep = 2131623936;

			static Raw()
			{
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}

			private Raw()
			{
			}
		}
	}
}
