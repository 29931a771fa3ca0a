// Stand-in for Firebase.Messaging.FirebaseMessaging (Xamarin.Firebase.Messaging): one file imports the namespace
// and calls none of it, so it has no members.
using System;

namespace Firebase.Messaging
{
	public class FirebaseMessaging
	{
	}
}
