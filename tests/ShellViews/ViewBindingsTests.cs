using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Xunit;

namespace Tests.ShellViews
{
    /// <summary>
    /// The views do not run here (no WPF), so their markup is read: the bindings a job's clicks
    /// go through.
    /// </summary>
    public class ViewBindingsTests
    {
        private static readonly XNamespace Wpf = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";

        [Fact]
        public void The_settings_pages_check_boxes_leave_the_value_to_their_command()
        {
            // Each Save...Cmd flips its value itself, so a two-way IsChecked would flip it back.
            var settingsPage = View("ContentTemplates.xaml").Descendants(Wpf + "DataTemplate")
                .Single(t => (string)t.Attribute(XName.Get("DataType")) == "{x:Type menu:GeneralSettingsUserControlViewModel}");
            var checkBoxes = settingsPage.Descendants(Wpf + "CheckBox").ToList();

            Assert.Equal(4, checkBoxes.Count);
            Assert.All(checkBoxes, c => Assert.Contains("Mode=OneWay", (string)c.Attribute("IsChecked")));
        }

        [Fact]
        public void The_dashboards_connect_buttons_follow_the_headsets_adapter_flags()
        {
            // The buttons send the tile's serial number as the Bluetooth address: a headset's.
            var buttons = View("DashboardWindow.xaml").Descendants(Wpf + "Button")
                .Where(b => (string)b.Attribute("Content") == "Connect" || (string)b.Attribute("Content") == "Disconnect").ToList();

            Assert.Equal(2, buttons.Count);
            Assert.All(buttons, b => Assert.Contains("SupportsConnectToBleEnabler", (string)b.Attribute("Visibility")));
            Assert.Equal(new[] { "{Binding IsBleEnablerConnectable}", "{Binding BluetoothStatus.IsBluetoothConnected}" }, buttons.Select(b => (string)b.Attribute("IsEnabled")));
        }

        private static XDocument View(string name, [CallerFilePath] string testFile = null)
        {
            return XDocument.Load(Path.Combine(Path.GetDirectoryName(testFile), "..", "..", "Shell", "src", "Presentation", "View", name));
        }
    }
}
