// Stand-in for Xamarin.Android.Net.AndroidClientHandler (Mono.Android): the app only names its namespace or the type itself, with no member.
using System;

namespace Xamarin.Android.Net
{
	public class AndroidClientHandler : System.Net.Http.HttpClientHandler
	{
	}
}
