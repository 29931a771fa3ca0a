// Stand-in for Firebase.FirebaseApp (Xamarin.Firebase.Common): the app's connection to Firebase, made once from
// the app's context. Here no service is reached; the default app keeps the context it was made from.
using System;
using Android.Content;

namespace Firebase
{
	public class FirebaseApp
	{
		static FirebaseApp defaultApp;

		readonly Context context;

		FirebaseApp(Context context)
		{
			this.context = context;
		}

		public static FirebaseApp InitializeApp(Context context)
		{
			if (defaultApp == null)
				defaultApp = new FirebaseApp(context);
			return defaultApp;
		}
	}
}
