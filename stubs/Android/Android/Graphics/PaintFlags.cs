// Stand-in for Android.Graphics.PaintFlags (Mono.Android), written from the app's calls.
using System;

namespace Android.Graphics
{
	[Flags]
	public enum PaintFlags
	{
		UnderlineText = 8
	}
}
