/*
 * Declares a plain class with only a public parameterless constructor that does nothing.
 */
using Android.App;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Content;
using Android.Graphics;
using Java.IO;

namespace CalbeRix
{
	public class PickImageFromGallegyActivity
	{
		public PickImageFromGallegyActivity()
		{
		}
	}
}
