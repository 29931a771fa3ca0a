// Stand-in for Android.Opengl.GLES20 (Mono.Android): the app only names this namespace in using lines.
using System;

namespace Android.Opengl
{
	internal class GLES20
	{
	}
}
