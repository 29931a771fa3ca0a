using System;
using Xunit;
using Xunit.Abstractions;

namespace DordeZo.Screens.Tests
{
	[Collection("App")]
	public class Money
	{
		readonly AppFixture app;
		readonly ITestOutputHelper output;

		public Money(AppFixture app, ITestOutputHelper output)
		{
			this.app = app;
			this.output = output;
		}

		void P(string s) { output.WriteLine(s); }

		[Fact]
		public void Probe()
		{
			app.Home();
			app.Run(() => DrameTia.Config.SalesByDepartment = true);
			try
			{
				P(app.Do("row clientlist 0"));
				P(app.Do("menu Make order"));
				P(app.Do("tap newDepartmentTv"));
				P(app.Do("type popup_input Kitchen"));
				P(app.Do("dialog OK"));
				P(app.Do("tap additemsButton"));
				P(app.Do("tap catsButton"));
				P(app.Do("row listView 0"));
				P(app.Do("row 0"));
				P(app.Do("tap prodNameTextLine"));
				P(app.Do("back"));
				P(app.Do("tap countEditTextLine"));
			}
			finally
			{
				app.Run(() => DrameTia.Config.SalesByDepartment = false);
				P(string.Join("\n", app.Run(() => Android.App.Host.Errors.ToArray())));
			}
		}
	}
}
