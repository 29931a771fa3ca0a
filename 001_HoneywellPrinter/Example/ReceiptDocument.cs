using Honeywell.Printer;

namespace Honeywell.Example
{
	// A line-printer document: each line of text ends with the printer's end of line.
	class ReceiptDocument : Document
	{
		public void WriteLine(string text)
		{
			AddToDoc(MDocument, text);
			AddToDoc(MDocument, new byte[] { 0x0D, 0x0A });
		}

		public override byte[] GetDocumentData()
		{
			return MDocument.ToByteArray();
		}
	}
}
