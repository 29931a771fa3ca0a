using Honeywell.Printer;

namespace Honeywell.Tests
{
	// A document that the tests fill through Document's protected members.
	class TestDocument : Document
	{
		/// <summary>
		/// Each Add overload forwards to the matching protected AddToDoc overload on MDocument.
		/// </summary>
		public void Add(string text)
		{
			AddToDoc(MDocument, text);
		}

		public void Add(byte[] data)
		{
			AddToDoc(MDocument, data);
		}

		public void Add(sbyte data)
		{
			AddToDoc(MDocument, data);
		}

		public override byte[] GetDocumentData()
		{
			return MDocument.ToByteArray();
		}
	}
}
