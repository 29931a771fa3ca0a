// Stand-in for Android.Database.ICursor (Mono.Android): the app only names its namespace or the type itself, with no member.
using System;

namespace Android.Database
{
	public interface ICursor
	{
	}
}
