// Stand-in for Android.Graphics.Pdf.PdfDocument (Mono.Android): the app only names its namespace or the type itself, with no member.
using System;

namespace Android.Graphics.Pdf
{
	public class PdfDocument : Java.Lang.Object
	{
	}
}
