// Stand-in for Android.Animation.ValueAnimator (Mono.Android): the device has no frames, so a started
// animation reaches its last value at once, on the UI thread's next turn, then ends.
using System;
using Android.App;

namespace Android.Animation
{
	public class ValueAnimator : Animator
	{
		readonly int[] values;

		ValueAnimator(int[] values)
		{
			this.values = values;
		}

		public event EventHandler<AnimatorUpdateEventArgs> Update;

		public Java.Lang.Object AnimatedValue { get; private set; }

		public static ValueAnimator OfInt(params int[] values)
		{
			return new ValueAnimator(values);
		}

		public override void Start()
		{
			Host.Post(() =>
			{
				AnimatedValue = values[values.Length - 1];
				var handler = Update;
				if (handler != null)
					handler(this, new AnimatorUpdateEventArgs());
				OnAnimationEnd();
			});
		}

		public class AnimatorUpdateEventArgs : EventArgs
		{
		}
	}
}
