using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DordeZo.Screens.Tests
{
	// From the splash screen to the main screen: terms accepted, salesman 1 signed in and synced.
	[Collection("App")]
	public class Start
	{
		readonly AppFixture app;

		public Start(AppFixture app)
		{
			this.app = app;
		}

		[Fact]
		public void SplashToMainScreenWithSyncedClients()
		{
			var screen = app.Home();
			Assert.Contains("Lakeside Gas", screen);
		}
	}
}
