// Stand-in for Android.Annotation.TargetApiAttribute (Mono.Android): the app only names this namespace in using lines.
using System;

namespace Android.Annotation
{
	internal class TargetApiAttribute
	{
	}
}
