// Stand-in for iText.Layout.Element.Table (iText 7): cells laid out in rows, left to right, over columns whose widths
// are parts of the page's width; a page breaks between rows that no cell joins.
using System;
using System.Collections.Generic;
using System.Linq;
using iText.Layout.Properties;
using PdfSharpCore.Drawing;

namespace iText.Layout.Element
{
	public class Table : BlockElement
	{
		readonly UnitValue[] columnWidths;
		readonly List<Cell> cells = new List<Cell>();

		public Table(UnitValue[] columnWidths)
		{
			this.columnWidths = columnWidths;
		}

		/// <summary>
		/// This does nothing here, while iText sets the table to the full width.
		/// </summary>
		public Table UseAllAvailableWidth()
		{
			return this;
		}

		public Table AddCell(Cell cell)
		{
			cells.Add(cell);
			return this;
		}

		// row and column of each cell: the next free place, left to right
		List<Tuple<Cell, int, int>> Positions()
		{
			var positions = new List<Tuple<Cell, int, int>>();
			var taken = new HashSet<Tuple<int, int>>();
			int row = 0, column = 0;
			foreach (var cell in cells)
			{
				int colspan = Math.Min(cell.Colspan, columnWidths.Length);
				while (column + colspan > columnWidths.Length || Enumerable.Range(column, colspan).Any(c => taken.Contains(Tuple.Create(row, c))))
				{
					column++;
					if (column + colspan > columnWidths.Length)
					{
						column = 0;
						row++;
					}
				}
				for (int r = row; r < row + cell.Rowspan; r++)
					for (int c = column; c < column + colspan; c++)
						taken.Add(Tuple.Create(r, c));
				positions.Add(Tuple.Create(cell, row, column));
				column += colspan;
			}
			return positions;
		}

		internal override void Place(Document document)
		{
			var gfx = document.Graphics;
			// Each width is read as a percent of the page's width, whatever unit it carries, where
			// iText uses point widths as points.
			double[] widths = columnWidths.Select(x => x.Value * document.Width / 100).ToArray();
			var positions = Positions();
			if (positions.Count == 0)
				return;
			int rows = positions.Max(x => x.Item2 + x.Item1.Rowspan);

			Func<Tuple<Cell, int, int>, double> cellWidth = p => widths.Skip(p.Item3).Take(p.Item1.Colspan).Sum();
			var heights = new double[rows];
			foreach (var p in positions.Where(x => x.Item1.Rowspan == 1))
				heights[p.Item2] = Math.Max(heights[p.Item2], p.Item1.GetHeight(gfx, cellWidth(p)));
			foreach (var p in positions.Where(x => x.Item1.Rowspan > 1))
			{
				int last = p.Item2 + p.Item1.Rowspan - 1;
				double missing = p.Item1.GetHeight(gfx, cellWidth(p)) - heights.Skip(p.Item2).Take(p.Item1.Rowspan).Sum();
				if (missing > 0)
					heights[last] += missing;
			}

			// rows joined by a cell stay on one page
			int start = 0;
			while (start < rows)
			{
				int end = start;
				for (int r = start; r <= end; r++)
					foreach (var p in positions.Where(x => x.Item2 == r))
						end = Math.Max(end, p.Item2 + p.Item1.Rowspan - 1);

				// Rows are never split across pages here, and rows taller than a page run past its
				// bottom, where iText can split a row's cells over pages.
				document.Reserve(heights.Skip(start).Take(end - start + 1).Sum());
				double top = document.Y;
				foreach (var p in positions.Where(x => x.Item2 >= start && x.Item2 <= end))
				{
					double y = top + heights.Skip(start).Take(p.Item2 - start).Sum();
					double x = document.Left + widths.Take(p.Item3).Sum();
					p.Item1.DrawBox(gfx, x, y, cellWidth(p), heights.Skip(p.Item2).Take(p.Item1.Rowspan).Sum());
				}
				document.Y = top + heights.Skip(start).Take(end - start + 1).Sum();
				start = end + 1;
			}
		}

		internal override double GetHeight(XGraphics gfx, double width)
		{
			throw new NotSupportedException("a table is placed on the page by itself");
		}

		internal override void DrawAt(XGraphics gfx, double x, double y, double width, HorizontalAlignment alignment)
		{
			throw new NotSupportedException("a table is placed on the page by itself");
		}
	}
}
