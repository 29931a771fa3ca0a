/*
 * Checks how Document turns text, raw bytes and a single sbyte into bytes, and that Clear empties
 * it for reuse.
 */
using Xunit;

namespace Honeywell.Tests
{
	public class DocumentTests
	{
		[Fact]
		public void KeepsTextBytesAndExtendedAsciiUntilCleared()
		{
			TestDocument document = new TestDocument();
			document.Add("Añejo é€");
			document.Add(new byte[] { 0x0D, 0x0A });
			document.Add((sbyte)0x1B);

			// ñ becomes 0xA4 and é becomes 0x82, while €, which isn't in the table, becomes '?'.
			Assert.Equal(new byte[] { (byte)'A', 0xA4, (byte)'e', (byte)'j', (byte)'o', (byte)' ', 0x82, (byte)'?', 0x0D, 0x0A, 0x1B }, document.GetDocumentData());
			// ExtendedAscii is indexed from 128, so 0xA4 − 128 = 36 holds ñ.
			Assert.Equal('ñ', Honeywell.Printer.Document.ExtendedAscii[0xA4 - 128].CharValue());

			document.Clear();
			Assert.Empty(document.GetDocumentData());
			document.Add("ok");
			Assert.Equal(new byte[] { (byte)'o', (byte)'k' }, document.GetDocumentData());
		}
	}
}
