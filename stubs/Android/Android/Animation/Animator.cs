// Stand-in for Android.Animation.Animator (Mono.Android), written from the app's calls.
using System;

namespace Android.Animation
{
	public abstract class Animator : Java.Lang.Object
	{
		public event EventHandler AnimationEnd;

		public abstract void Start();

		/// <summary>
		/// AnimationEnd fires only when a subclass calls this; Android raises it itself when the
		/// animation ends.
		/// </summary>
		protected void OnAnimationEnd()
		{
			var handler = AnimationEnd;
			if (handler != null)
				handler(this, EventArgs.Empty);
		}
	}
}
