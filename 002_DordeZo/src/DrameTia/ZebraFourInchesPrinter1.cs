/*
 * Supplies ZPL templates for each kind of printed line and sends a finished document to the
 * printer over TCP. In the field templates ^FO sets the field's x and y in dots, with {0} filling
 * y and {1} onward the printed values; ^A picks a font with height and width, ^FD holds the data
 * and ^FS ends the field. ZebraThreeInchesPrinter1 scales every ^FO x by 576/812, so 680 becomes
 * 482, and narrows only the exact font strings ^ADN,36,20, ^A0N,40,40 and ^A0N,36,36; a font
 * written any other way keeps its four inch size there.
 */
using System;
using System.Text;
using Com.Zebra.Sdk.Comm;

namespace DrameTia
{
	// A Zebra printer of 4 inch paper (812 dots at 203 dpi) that prints ZPL; it is reached over the network at
	// PrinterProvider.PrinterAddress (host:port, 9100 when no port is given).
	public class ZebraFourInchesPrinter1 : PrinterGeneric
	{
		const int DefaultPort = 9100;

		protected override int WidthForNormalFont
		{
			get { return 62; }
		}

		protected override void FillDictionary()
		{
			// ^XA starts the format, ^PON prints in normal orientation, ^MNN treats the paper as
			// continuous, and ^LL{0} sets the label length in dots from the first argument;
			// EndLabel's ^XZ closes the format.
			linesTemplates.Add(StartLabel, "^XA^PON^MNN^LL{0}");
			linesTemplates.Add(EndLabel, "^XZ");
			// Set-Get-Do commands rather than ZPL: they switch the printer's language to ZPL and
			// its media type to journal, matching the continuous ^MNN above.
			linesTemplates.Add(PrinterSetup, "! U1 setvar \"device.languages\" \"zpl\"\r\n! U1 setvar \"media.type\" \"journal\"\r\n");

			linesTemplates.Add(StandarPrintTitle, "^FO40,{0}^A0N,40,40^FD{1}{2}^FS");
			linesTemplates.Add(StandarPrintDate, "^FO40,{0}^ADN,18,10^FDDate: {1}^FS");
			linesTemplates.Add(StandarPrintDateBig, "^FO40,{0}^A0N,35,35^FDDate: {1}^FS");
			linesTemplates.Add(StandarPrintRouteNumber, "^FO40,{0}^ADN,18,10^FDRoute #: {1}^FS");
			linesTemplates.Add(StandarPrintDriverName, "^FO40,{0}^ADN,18,10^FDDriver: {1}^FS");
			linesTemplates.Add(StandarPrintCreatedBy, "^FO40,{0}^ADN,18,10^FDCreated by: {1}^FS");

			linesTemplates.Add(CompanyName, "^FO40,{0}^A0N,36,36^FD{1}^FS");
			linesTemplates.Add(CompanyAddress, "^FO40,{0}^ADN,18,10^FD{1}^FS");
			linesTemplates.Add(CompanyPhone, "^FO40,{0}^ADN,18,10^FDPhone: {1}^FS");
			linesTemplates.Add(CompanyEmail, "^FO40,{0}^ADN,18,10^FDEmail: {1}^FS");
			linesTemplates.Add(CompanyLicenses, "^FO40,{0}^ADN,18,10^FDLicenses: {1}^FS");

			linesTemplates.Add(OrderClientName, "^FO40,{0}^A0N,36,36^FD{1}^FS");
			linesTemplates.Add(OrderClientNameTo, "^FO40,{0}^A0N,36,36^FDCustomer #:{1}^FS");
			linesTemplates.Add(OrderClientAddress, "^FO40,{0}^ADN,18,10^FD{1}^FS");
			linesTemplates.Add(OrderBillTo, "^FO40,{0}^ADN,18,10^FDBill To: {1}^FS");
			linesTemplates.Add(OrderBillTo1, "^FO148,{0}^ADN,18,10^FD{1}^FS");
			linesTemplates.Add(OrderShipTo, "^FO40,{0}^ADN,18,10^FDShip To: {1}^FS");
			linesTemplates.Add(OrderShipTo1, "^FO148,{0}^ADN,18,10^FD{1}^FS");
			linesTemplates.Add(OrderClientLicenceNumber, "^FO40,{0}^ADN,18,10^FDLicense #: {1}^FS");
			linesTemplates.Add(OrderVendorNumber, "^FO40,{0}^ADN,18,10^FDVendor #: {1}^FS");
			linesTemplates.Add(OrderTerms, "^FO40,{0}^ADN,18,10^FDTerms: {1}^FS");
			linesTemplates.Add(OrderAccountBalance, "^FO40,{0}^ADN,18,10^FDAccount Balance: {1}^FS");
			// {2} prints before {1}, so the caller's third argument comes ahead of " #:" and the
			// second after it.
			linesTemplates.Add(OrderTypeAndNumber, "^FO40,{0}^A0N,36,36^FD{2} #: {1}^FS");
			linesTemplates.Add(PONumber, "^FO40,{0}^A0N,36,36^FDPO #: {1}^FS");
			linesTemplates.Add(OrderPaymentText, "^FO40,{0}^ADN,18,10^FDPayment: {1}^FS");
			linesTemplates.Add(OrderPaidInFull, "^FO40,{0}^A0N,36,36^FDPAID IN FULL^FS");

			linesTemplates.Add(OrderDetailsHeader, "^FO40,{0}^ADN,18,10^FDPRODUCT^FS^FO450,{0}^ADN,18,10^FDQTY^FS^FO560,{0}^ADN,18,10^FDPRICE^FS^FO680,{0}^ADN,18,10^FDTOTAL^FS");
			// Columns sit under OrderDetailsHeader at x 40, 450, 560 and 680, but the arguments
			// skip column order: {4} prints under PRICE and {3} under TOTAL.
			linesTemplates.Add(OrderDetailsLines, "^FO40,{0}^ADN,18,10^FD{1}^FS^FO450,{0}^ADN,18,10^FD{2}^FS^FO560,{0}^ADN,18,10^FD{4}^FS^FO680,{0}^ADN,18,10^FD{3}^FS");
			// QTY and PRICE move left to 390 and 470 to fit a fifth column; the matching lines
			// take {1} to {5} in column order.
			linesTemplates.Add(OrderDetailsHeaderAllowance, "^FO40,{0}^ADN,18,10^FDPRODUCT^FS^FO390,{0}^ADN,18,10^FDQTY^FS^FO470,{0}^ADN,18,10^FDPRICE^FS^FO580,{0}^ADN,18,10^FDALLOW.^FS^FO680,{0}^ADN,18,10^FDTOTAL^FS");
			linesTemplates.Add(OrderDetailsLinesAllowance, "^FO40,{0}^ADN,18,10^FD{1}^FS^FO390,{0}^ADN,18,10^FD{2}^FS^FO470,{0}^ADN,18,10^FD{3}^FS^FO580,{0}^ADN,18,10^FD{4}^FS^FO680,{0}^ADN,18,10^FD{5}^FS");
			linesTemplates.Add(OrderDetailsHeaderSectionName, "^FO300,{0}^ADN,18,10^FD{1}^FS");
			linesTemplates.Add(OrderDetailsLines2, "^FO40,{0}^ADN,18,10^FD{1}^FS");
			linesTemplates.Add(OrderDetailsLinesLotQty, "^FO40,{0}^ADN,18,10^FDLot: {1}^FS^FO450,{0}^ADN,18,10^FD{2}^FS");
			linesTemplates.Add(OrderDetailsWeights, "^FO40,{0}^ADN,18,10^FD{1}^FS");
			linesTemplates.Add(OrderDetailsWeightsCount, "^FO40,{0}^ADN,18,10^FDQty: {1}^FS");
			linesTemplates.Add(OrderDetailsLinesRetailPrice, "^FO40,{0}^ADN,18,10^FDRetail price{1}^FS");
			linesTemplates.Add(OrderDetailsLinesUpcText, "^FO40,{0}^ADN,18,10^FD{1}^FS");
			// ^BU draws a UPC-A barcode 40 dots high, while Upc128 below draws Code 128 with ^BC.
			linesTemplates.Add(OrderDetailsLinesUpcBarcode, "^FO40,{0}^BUN,40^FD{1}^FS");
			linesTemplates.Add(Upc128, "^FO40,{0}^BCN,40^FD{1}^FS");
			linesTemplates.Add(OrderDetailsLineSeparator, "^FO40,{0}^ADN,18,10^FD{1}^FS");
			linesTemplates.Add(OrderDetailsTotals, "^FO40,{0}^ADN,18,10^FD{1}^FS^FO300,{0}^ADN,18,10^FD{2}^FS^FO450,{0}^ADN,18,10^FD{3}^FS^FO680,{0}^ADN,18,10^FD{4}^FS");

			// Totals use font D at 36 by 20, and every label is padded to 17 characters so the
			// colons line up, e.g. 9 spaces plus "NET QTY:"; the three inch subclass narrows this
			// font to 36 by 10.
			linesTemplates.Add(OrderTotalsNetQty, "^FO40,{0}^ADN,36,20^FD         NET QTY:{1}^FS");
			linesTemplates.Add(OrderTotalsSales, "^FO40,{0}^ADN,36,20^FD           SALES:{1}^FS");
			linesTemplates.Add(OrderTotalsCredits, "^FO40,{0}^ADN,36,20^FD         CREDITS:{1}^FS");
			linesTemplates.Add(OrderTotalsReturns, "^FO40,{0}^ADN,36,20^FD         RETURNS:{1}^FS");
			linesTemplates.Add(OrderTotalContainers, "^FO40,{0}^ADN,36,20^FD      CONTAINERS:{1}^FS");
			linesTemplates.Add(OrderTotalsNetAmount, "^FO40,{0}^ADN,36,20^FD      NET AMOUNT:{1}^FS");
			linesTemplates.Add(OrderTotalsAllowance, "^FO40,{0}^ADN,36,20^FD       ALLOWANCE:{1}^FS");
			linesTemplates.Add(OrderTotalsDiscount, "^FO40,{0}^ADN,36,20^FD        DISCOUNT:{1}^FS");
			// The tax label comes in as {1}, so the caller must pad it to 17 characters itself to
			// keep the colons aligned.
			linesTemplates.Add(OrderTotalsTax, "^FO40,{0}^ADN,36,20^FD{1}:{2}^FS");
			linesTemplates.Add(OrderTotalsTotalDue, "^FO40,{0}^ADN,36,20^FD       TOTAL DUE:{1}^FS");
			linesTemplates.Add(OrderTotalsTotalPayment, "^FO40,{0}^ADN,36,20^FD   TOTAL PAYMENT:{1}^FS");
			linesTemplates.Add(OrderTotalsCurrentBalance, "^FO40,{0}^ADN,36,20^FD CURRENT BALANCE:{1}^FS");
			linesTemplates.Add(OrderTotalsClientCurrentBalance, "^FO40,{0}^ADN,36,20^FD  CLIENT BALANCE:{1}^FS");
			linesTemplates.Add(OrderTotalsDiscountComment, "^FO40,{0}^ADN,18,10^FDDiscount comment: {1}^FS");
			linesTemplates.Add(OrderPreorderLabel, "^FO40,{0}^A0N,36,36^FD{1}^FS");
			linesTemplates.Add(OrderComment, "^FO40,{0}^ADN,18,10^FDComments: {1}^FS");
			// Ten spaces, the length of "Comments: ", line later comment lines up under the first;
			// PaymentComment1 pads 18 for "Payment Comments: ".
			linesTemplates.Add(OrderComment2, "^FO40,{0}^ADN,18,10^FD          {1}^FS");
			linesTemplates.Add(PaymentComment, "^FO40,{0}^ADN,18,10^FDPayment Comments: {1}^FS");
			linesTemplates.Add(PaymentComment1, "^FO40,{0}^ADN,18,10^FD                  {1}^FS");
			linesTemplates.Add(OrderSignatureName, "^FO40,{0}^ADN,18,10^FDSigned by: {1}^FS");

			linesTemplates.Add(ReportTitle, "^FO40,{0}^A0N,40,40^FD{1}^FS");
			linesTemplates.Add(ReportText, "^FO40,{0}^ADN,18,10^FD{1}^FS");
			// Report rows are keyed by ReportRow plus their column count, 2 to 6; each takes {1}
			// to {n} left to right, the x positions drawing closer together as n grows.
			linesTemplates.Add(ReportRow + 2, "^FO40,{0}^ADN,18,10^FD{1}^FS^FO600,{0}^ADN,18,10^FD{2}^FS");
			linesTemplates.Add(ReportRow + 3, "^FO40,{0}^ADN,18,10^FD{1}^FS^FO480,{0}^ADN,18,10^FD{2}^FS^FO640,{0}^ADN,18,10^FD{3}^FS");
			linesTemplates.Add(ReportRow + 4, "^FO40,{0}^ADN,18,10^FD{1}^FS^FO400,{0}^ADN,18,10^FD{2}^FS^FO520,{0}^ADN,18,10^FD{3}^FS^FO660,{0}^ADN,18,10^FD{4}^FS");
			linesTemplates.Add(ReportRow + 5, "^FO40,{0}^ADN,18,10^FD{1}^FS^FO330,{0}^ADN,18,10^FD{2}^FS^FO440,{0}^ADN,18,10^FD{3}^FS^FO550,{0}^ADN,18,10^FD{4}^FS^FO660,{0}^ADN,18,10^FD{5}^FS");
			linesTemplates.Add(ReportRow + 6, "^FO40,{0}^ADN,18,10^FD{1}^FS^FO300,{0}^ADN,18,10^FD{2}^FS^FO390,{0}^ADN,18,10^FD{3}^FS^FO480,{0}^ADN,18,10^FD{4}^FS^FO570,{0}^ADN,18,10^FD{5}^FS^FO670,{0}^ADN,18,10^FD{6}^FS");
			linesTemplates.Add(LabelClientName, "^FO40,{0}^A0N,36,36^FD{1}^FS");
			linesTemplates.Add(LabelText, "^FO40,{0}^ADN,18,10^FD{1}^FS");
		}

		protected override bool PrintIt(string document)
		{
			string address = PrinterProvider.PrinterAddress;
			if (string.IsNullOrEmpty(address))
			{
				Logger.CreateLog("No printer picked");
				return false;
			}

			string host = address;
			int port = DefaultPort;
			// The port follows the last colon, e.g. "host:6101" gives host "host" and port 6101;
			// with no colon, or one only at index 0, the whole address is the host and 9100 stays.
			// A port part that is not a number makes int.Parse throw FormatException, which the
			// catch below does not take.
			int colon = address.LastIndexOf(':');
			if (colon > 0)
			{
				host = address.Substring(0, colon);
				port = int.Parse(address.Substring(colon + 1));
			}

			Connection connection = new TcpConnection(host, port);
			try
			{
				connection.Open();
				connection.Write(Encoding.UTF8.GetBytes(document));
				return true;
			}
			catch (ConnectionException e)
			{
				// Only Zebra connection failures become a log entry and false; any other exception
				// leaves the method after the finally has run.
				Logger.CreateLog(e);
				return false;
			}
			finally
			{
				connection.Close();
			}
		}
	}
}
