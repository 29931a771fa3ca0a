// Stand-in for Android.Views.ContextThemeWrapper (Mono.Android): a context with a theme.
using System;

namespace Android.Views
{
	public class ContextThemeWrapper : Android.Content.ContextWrapper
	{
	}
}
