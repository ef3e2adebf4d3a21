using Xunit;
namespace callaNix.Tests
{
    public class AppSmokeTests : IClassFixture<App>
    {
        App app;
        public AppSmokeTests(App app) { this.app = app; }
        [Fact]
        public void Starts()
        {
            Assert.True(app.Form.Visible);
            app.Call("SetAboutMainStatus");
            app.Call("CloseAboutMainStatus");
        }
    }
}
