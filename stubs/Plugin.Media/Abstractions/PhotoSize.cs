// Stand-in for Plugin.Media.Abstractions.PhotoSize (Xam.Plugin.Media): Full keeps the picture, Medium halves it.
using System;

namespace Plugin.Media.Abstractions
{
	public enum PhotoSize
	{
		/// <summary>
		/// Only two sizes here; the library also has Small, Large and others.
		/// </summary>
		Full,
		Medium
	}
}
