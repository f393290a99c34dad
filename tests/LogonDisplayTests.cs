using System.Windows.Forms;
using BelneVel.LogOn.Display;
using Xunit;

namespace BelneVel.LogOn.Tests
{
    public class LogonDisplayTests
    {
        [Fact]
        public void LogOnFromTheUserListWithAPassword()
        {
            Host.Run(() =>
            {
                using (Host host = new Host())
                {
                    host.Command(LogonDisplay.MP.LogOnInteractiv);
                    Assert.Equal(Page.UserList, host.ShownPage);
                    host.Find<ListBox>("listBoxRoles").SelectedIndex = 1;
                    Host.Pump();
                    Assert.Equal(new[] { "Default user", "Password", "", "", "", "Log on", "Cancel" }, host.SoftKeys);
                    Assert.Contains("\"Log on\" logs on the selected user.", host.Find<Label>("labelInfo").Text);

                    host.PressSoftKey(5);
                    host.Find<TextBox>("textBoxPassword").Text = "secret";
                    host.PressSoftKey(5);

                    Assert.Equal("expert", Host.Manager.CurrentUser.Name);
                    Assert.Null(host.ShownPage);
                    Assert.True(host.Sent("msgLogOnChanged"));
                }
            });
        }
    }
}
