// Stand-in for Android.Content.Pm.PackageManagerNames (Mono.Android): a using line of ClientsFragment names Android.Content.Pm (Android's namespace is Android.Content.PM); nothing is used from it.
using System;

namespace Android.Content.Pm
{
	internal class PackageManagerNames
	{
	}
}
