using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace DrameTia
{
	// A Zebra printer of 3 inch paper (576 dots): the 4 inch page, its columns brought in and its big fonts narrower.
	public class ZebraThreeInchesPrinter1 : ZebraFourInchesPrinter1
	{
		const int PageWidth = 576;
		const int FourInchesWidth = 812;

		protected override int WidthForNormalFont
		{
			get { return 44; }
		}

		protected override void FillDictionary()
		{
			base.FillDictionary();
			foreach (var key in linesTemplates.Keys.ToList())
			{
				string template = Regex.Replace(linesTemplates[key], @"\^FO(\d+),", m =>
					"^FO" + (int.Parse(m.Groups[1].Value) * PageWidth / FourInchesWidth).ToString(CultureInfo.InvariantCulture) + ",");
				linesTemplates[key] = template.Replace("^ADN,36,20", "^ADN,36,10").Replace("^A0N,40,40", "^A0N,30,30").Replace("^A0N,36,36", "^A0N,28,28");
			}
		}
	}
}
