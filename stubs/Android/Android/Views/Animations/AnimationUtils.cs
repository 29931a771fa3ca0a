// Stand-in for Android.Views.Animations.AnimationUtils (Mono.Android): the app only names this namespace in using lines.
using System;

namespace Android.Views.Animations
{
	internal class AnimationUtils
	{
	}
}
