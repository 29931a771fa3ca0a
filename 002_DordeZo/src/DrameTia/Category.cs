/*
 * Keeps the catalog's categories in one static list. AddCategory fills it and Find reads it, and
 * the catalog tree opens and closes categories through Expanded.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace DrameTia
{
	public class Category
	{
		public static List<Category> Categories = new List<Category>();

		public int CategoryId { get; set; }
		public string Name { get; set; }
		public int ParentCategoryId { get; set; }
		public int VisibleIn { get; set; }
		// open in the catalog's tree
		public bool Expanded { get; set; }

		public static void AddCategory(Category category)
		{
			// A category already there under the same id is replaced, not doubled.
			Categories.RemoveAll(x => x.CategoryId == category.CategoryId);
			Categories.Add(category);
		}

		public static Category Find(int categoryId)
		{
			return Categories.FirstOrDefault(x => x.CategoryId == categoryId);
		}

		public static void ClearExpandedStatus()
		{
			foreach (var category in Categories)
				category.Expanded = false;
		}

		// the categories with something in the truck
		public static List<Category> CategoriesWithInventory()
		{
			// Products not of the Inventory type always count; inventory products count only with
			// stock above 0.
			var ids = new HashSet<int>(Product.Products.Where(x => x.ProductType != ProductType.Inventory || x.CurrentInventory > 0).Select(x => x.CategoryId));
			return Categories.Where(x => ids.Contains(x.CategoryId)).ToList();
		}
	}
}
