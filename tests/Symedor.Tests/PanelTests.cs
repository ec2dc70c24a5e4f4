/*
 * Drives the Symedor command and the connect flow through the shared Host, then checks the panel's
 * visibility and control states. xUnit injects the Host of the "Host" collection, so these tests
 * run one at a time with the other classes in that collection and see any state they leave behind.
 */
using Rhino.Commands;
using Rhino.UI;
using Symedor.RhinoPlugin.UserControls;
using Symedor.SharedSignal;
using Xunit;

namespace Symedor.Tests
{
    [Collection("Host")]
    public class PanelTests
    {
        private readonly Host host;

        public PanelTests(Host host)
        {
            this.host = host;
        }

        [Fact]
        public void SymedorCommandShowsHidesAndTogglesThePanel()
        {
            var id = SymedorRhinoUserControl.PanelId;
            // Hide's result is not checked; it only puts the panel in a known hidden state,
            // whatever earlier tests left.
            host.RunCommand("Hide\n");
            Assert.False(Panels.IsPanelVisible(id));
            Assert.Equal(Result.Success, host.RunCommand("Show\n"));
            Assert.True(Panels.IsPanelVisible(id));
            host.RunCommand("Toggle\n");
            Assert.False(Panels.IsPanelVisible(id));
            host.RunCommand("Toggle\n");
            Assert.True(Panels.IsPanelVisible(id));
            // A cancelled prompt returns its own result and leaves the panel as it was.
            Assert.Equal(Result.Cancel, host.RunCommand("\n"));
            Assert.True(Panels.IsPanelVisible(id));
        }

        [Fact]
        public void ConnectSignsInRegistersAndSwapsTheButtons()
        {
            host.EnsureConnected();
            // The registration line may appear after EnsureConnected returns, so the log is
            // awaited rather than read once.
            Host.WaitUntil(() => host.PanelLog().Contains("Registering is successful"));
            host.Run(() =>
            {
                Assert.Equal("", host.Field<System.Windows.Forms.TextBox>("textBox3").Text);
                Assert.False(host.Field<System.Windows.Forms.Button>("button1").Enabled);
                Assert.True(host.Field<System.Windows.Forms.Button>("button2").Enabled);
            });
            Assert.Contains("Signin is finished successfuly.", host.PanelLog());
        }
    }
}
