/*
 * Declares an empty class whose only member is a constructor with no arguments.
 */
using Android.OS;

namespace CalbeRix
{
	class SettingDialog
	{
		public SettingDialog ()
		{
		}
	}
}
