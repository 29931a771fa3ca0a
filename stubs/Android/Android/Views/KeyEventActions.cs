// Stand-in for Android.Views.KeyEventActions (Mono.Android): whether a key went down or up.
using System;

namespace Android.Views
{
	public enum KeyEventActions
	{
		Down = 0,
		Up = 1
	}
}
