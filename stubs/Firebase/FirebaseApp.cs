// Stand-in for Firebase.FirebaseApp (Xamarin.Firebase.Common): the app's connection to Firebase, made once from
// the app's context. Here no service is reached.
using System;
using Android.Content;

namespace Firebase
{
	public class FirebaseApp
	{
		static FirebaseApp defaultApp;

		public static FirebaseApp InitializeApp(Context context)
		{
			if (defaultApp == null)
				defaultApp = new FirebaseApp();
			return defaultApp;
		}
	}
}
