// Stand-in for Android.Database.Sqlite.SQLiteDatabase (Mono.Android): the app only names its namespace or the type itself, with no member.
using System;

namespace Android.Database.Sqlite
{
	public sealed class SQLiteDatabase : Java.Lang.Object
	{
	}
}
