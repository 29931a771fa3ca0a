// Stand-in for com.google.zxing.aztec.encoder.Encoder (the zxing Java library's binding, namespace
// Com.Google.Zxing.Aztec.Encoder): one file imports the namespace and calls none of it, so it has no members.
using System;

namespace Com.Google.Zxing.Aztec.Encoder
{
	public sealed class Encoder : Java.Lang.Object
	{
	}
}
