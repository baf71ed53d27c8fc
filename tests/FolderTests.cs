/*
 * Checks how MainForm reads a game folder: typing in pathBox updates the status, version, folder
 * count and button at once, and the start path comes from saved settings, else the registry.
 */
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace MEUpdater.Tests
{
    public class FolderTests
    {
        [Fact]
        public void TypedGameFolderShowsTheInstallAndAWrongOneDisablesTheButton()
        {
            string root = App.Game();
            App.Addon(App.AddOns(root), "MidnightEssentials", "1.4.2");
            App.Addon(App.AddOns(root), "ME_Extra", "1.0");
            using (Form form = App.NewForm())
            {
                TextBox pathBox = App.Get<TextBox>(form, "pathBox");
                Control updateBtn = App.Get<Control>(form, "updateBtn");

                pathBox.Text = root;
                Assert.StartsWith("Found", App.Text(form, "statusLabel"));
                Assert.Equal("1.4.2", App.Text(form, "installedValue"));
                // The count reads 2 / 21, so both MidnightEssentials and ME_Extra count as suite
                // folders.
                Assert.Equal("2 / 21", App.Text(form, "foldersValue"));
                Assert.True(updateBtn.Enabled);

                pathBox.Text = "nowhere";
                Assert.StartsWith("Couldn't find", App.Text(form, "statusLabel"));
                Assert.False(updateBtn.Enabled);

                // Quotes and a trailing slash around the path are accepted, and the form still
                // finds the install.
                pathBox.Text = "\"" + root + "/\"";
                Assert.StartsWith("Found", App.Text(form, "statusLabel"));
                Assert.True(updateBtn.Enabled);
            }
        }

        [Fact]
        public void StartsWithTheSavedPathElseTheRegistryGameRoot()
        {
            string saved = App.Game();
            using (Form form = App.NewForm()) App.Get<TextBox>(form, "pathBox").Text = saved;
            using (Form form = App.NewForm()) Assert.Equal(saved, App.Text(form, "pathBox"));

            // Deleting the config folder drops the saved path, so the next form must fall back to
            // the registry.
            Directory.Delete(Path.Combine(App.Root, "config"), true);
            string root = App.Game();
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Blizzard Entertainment\World of Warcraft"))
                key.SetValue("InstallPath", Path.Combine(root, "_retail_") + "/");
            using (Form form = App.NewForm()) Assert.Equal(root, App.Text(form, "pathBox"));
        }
    }
}
