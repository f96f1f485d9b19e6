using Xunit;

namespace OrigoDB.Tests
{
    public class AdminTests
    {
        [Fact]
        public void Wizard_password_still_validates_after_a_restart()
        {
            using (var admin = new Admin())
            {
                admin.Restart();
                var browser = admin.Browser;
                Assert.Contains("action=\"/logon\"", browser.Get("/dashboard"));
                Assert.Contains("Wrong password.", browser.Post("/logon", "Password=wrong1"));
                Assert.Contains("Dashboard", browser.Post("/logon", "Password=" + Admin.Password));
            }
        }
    }
}
