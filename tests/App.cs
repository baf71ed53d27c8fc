using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The tests share the process's settings file, registry and environment, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MEUpdater.Tests
{
    /// <summary>
    /// Points the settings, data and registry folders at a temporary folder before any MainForm
    /// exists, points the release addresses at a free local port for the stand-in release server,
    /// and reaches MainForm's private members by reflection.
    /// </summary>
    internal static class App
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "meupdater-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly Type FormType;
        public static readonly int Port;
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        static App()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Environment.SetEnvironmentVariable("ME_UPDATER_GITHUB", "http://127.0.0.1:" + Port);
            FormType = Type.GetType("MEUpdater.MainForm, MEUpdater", true);
        }

        public static Form NewForm() { return (Form)Activator.CreateInstance(FormType, true); }

        public static T Get<T>(Form form, string field) { return (T)FormType.GetField(field, Any).GetValue(form); }

        public static string Text(Form form, string control) { return Get<Control>(form, control).Text; }

        public static object Call(Form form, string method, params object[] args)
        {
            try { return FormType.GetMethod(method, Any).Invoke(form, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        /// <summary>Runs the window's messages until done() holds, for at most 30 seconds.</summary>
        public static void Pump(Func<bool> done)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done() && watch.Elapsed.TotalSeconds < 30) { Application.DoEvents(); System.Threading.Thread.Sleep(10); }
            Assert.True(done(), "timed out");
        }

        /// <summary>Starts the stand-in release server serving folder's content under tag.</summary>
        public static Process Serve(string tag, string folder)
        {
            Process server = Process.Start(new ProcessStartInfo("mono",
                "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ReleaseServer.exe") + "\" " + Port
                + " " + tag + " MidnightEssentials.zip \"" + folder + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            server.StandardOutput.ReadLine();
            return server;
        }

        /// <summary>Makes an add-on folder holding its .toc with a "## Version:" line.</summary>
        public static string Addon(string parent, string name, string version)
        {
            string dir = Path.Combine(parent, name);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, name + ".toc"), "## Title: " + name + "\n## Version: " + version + "\n");
            return dir;
        }

        /// <summary>A new game folder with an empty _retail_/Interface/AddOns under parent (else Root); returns the game root.</summary>
        public static string Game(string parent = null)
        {
            string root = Path.Combine(parent ?? Root, "game-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(AddOns(root));
            return root;
        }

        public static string AddOns(string root) { return Path.Combine(root, "_retail_", "Interface", "AddOns"); }
    }
}
