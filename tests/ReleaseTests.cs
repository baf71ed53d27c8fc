/*
 * Runs MainForm against the local release server: Open sets the game path and waits for
 * CheckLatest's task, and Update also starts the server, calls StartUpdate and pumps messages
 * until busy clears. The tests then read the form's labels, its log and the AddOns folder. Each
 * server process is killed in a finally block, so a failed assertion does not leave it holding the
 * shared port.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace MEUpdater.Tests
{
    public class ReleaseTests
    {
        /// <summary>A release folder holding the suite's main folder at version and ME_Chat.</summary>
        private static string Release(string version)
        {
            string folder = Path.Combine(App.Game(), "release");
            if (version != null) App.Addon(folder, "MidnightEssentials", version);
            App.Addon(folder, "ME_Chat", "1");
            return folder;
        }

        private static Form Open(string root)
        {
            Form form = App.NewForm();
            App.Get<TextBox>(form, "pathBox").Text = root;
            // The form is returned only after the release check ends, so latestValue and updateBtn
            // already reflect the release.
            Task check = (Task)App.Call(form, "CheckLatest");
            App.Pump(() => check.IsCompleted);
            return form;
        }

        /// <summary>Serves the release, presses the update button's handler and waits for the end.</summary>
        private static Form Update(string root, string tag, string release)
        {
            using (Process server = App.Serve(tag, release))
                try
                {
                    Form form = Open(root);
                    // StartUpdate is called as an event handler with a null sender and empty
                    // arguments, and the test then waits on busy to read the result.
                    App.Call(form, "StartUpdate", null, System.EventArgs.Empty);
                    App.Pump(() => !App.Get<bool>(form, "busy"));
                    return form;
                }
                finally { server.Kill(); }
        }

        [Fact]
        public void ReleaseCheckShowsTheTagAndNamesTheButtonByVersion()
        {
            string root = App.Game(), addOns = App.AddOns(root);
            using (Process server = App.Serve("v2.1.0", Release("2.1.0")))
            using (Form form = Open(root))
            {
                try
                {
                    Assert.Equal("v2.1.0", App.Text(form, "latestValue"));
                    // No MidnightEssentials is installed, so the button offers to install the
                    // release tag.
                    Assert.Equal("INSTALL v2.1.0", App.Text(form, "updateBtn"));
                    App.Addon(addOns, "MidnightEssentials", "2.0.9");
                    App.Call(form, "RefreshState");
                    // Installed 2.0.9 is older than 2.1.0, so the button offers an update.
                    Assert.Equal("UPDATE TO v2.1.0", App.Text(form, "updateBtn"));
                    App.Addon(addOns, "MidnightEssentials", "2.1");
                    App.Call(form, "RefreshState");
                    // 2.1 equals v2.1.0 as dotted numbers, so the button offers a reinstall and
                    // names the installed version.
                    Assert.Equal("REINSTALL 2.1", App.Text(form, "updateBtn"));
                }
                finally { server.Kill(); }
            }
        }

        [Fact]
        public void UpdateInstallsTheReleaseAndKeepsOtherAddons()
        {
            // The game lies on another volume (a tmpfs) than the data folder, as on a second drive.
            string root = App.Game("/dev/shm"), addOns = App.AddOns(root);
            App.Addon(addOns, "MidnightEssentials", "1.0");
            // ME_Minimap is a suite folder absent from the release, so the update must remove it,
            // while OtherAddon outside the suite stays.
            App.Addon(addOns, "ME_Minimap", "1.0");
            App.Addon(addOns, "OtherAddon", "1.0");
            using (Form form = Update(root, "3.0.0", Release("3.0.0")))
            {
                Assert.Contains("Updated to 3.0.0", App.Text(form, "log"));
                Assert.Equal("3.0.0", App.Text(form, "installedValue"));
                Assert.True(File.Exists(Path.Combine(addOns, "ME_Chat", "ME_Chat.toc")));
                Assert.False(Directory.Exists(Path.Combine(addOns, "ME_Minimap")));
                Assert.True(File.Exists(Path.Combine(addOns, "OtherAddon", "OtherAddon.toc")));
            }
        }

        [Fact]
        public void ABadDownloadLogsTheFailureAndLeavesAddOnsAsItWas()
        {
            string root = App.Game(), addOns = App.AddOns(root);
            App.Addon(addOns, "MidnightEssentials", "1.0");
            App.Addon(addOns, "ME_Minimap", "1.0");
            // Release(null) builds a zip without MidnightEssentials, so the update must fail and
            // leave both existing folders as they were.
            using (Form form = Update(root, "3.0.0", Release(null)))
            {
                Assert.Contains("The update failed: ", App.Text(form, "log"));
                Assert.Equal("1.0", App.Text(form, "installedValue"));
                Assert.Equal(new[] { "ME_Minimap", "MidnightEssentials" },
                    Directory.GetDirectories(addOns).Select(Path.GetFileName).OrderBy(n => n).ToArray());
            }
        }
    }
}
