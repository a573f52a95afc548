using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WetaxAutomation.Tests
{
    /// <summary>
    /// Starts stubs/standin.py once for the test run, on a free port with a manifest and inbox of its
    /// own, and points the program's settings (WETAX_*) at it before any test touches them.
    /// </summary>
    internal static class StandIn
    {
        public const string Token = "test-token";
        public static readonly string Manifest = Path.Combine(Path.GetTempPath(), $"wetax_manifest_{Process.GetCurrentProcess().Id}.json");
        public static readonly string Inbox = Path.Combine(Path.GetTempPath(), $"wetax_inbox_{Process.GetCurrentProcess().Id}");
        public static readonly string Stubs;
        public static readonly string Url;
        public static readonly Process Process;

        // Mono reads Application.StartupPath from the command line, here the SDK's test host folder;
        // point it at this folder, beside the program, where WetaxAuto.exe finds it.
        [DllImport("__Internal")]
        private static extern int mono_runtime_set_main_args(int argc, string[] argv);

        static StandIn()
        {
            mono_runtime_set_main_args(1, new[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WetaxAuto.exe") });
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "standin.py"))) dir = dir.Parent;
            Stubs = Path.Combine(dir.FullName, "stubs");
            File.Copy(Path.Combine(Stubs, "wetax_version.json"), Manifest, true);

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            Process = Process.Start(new ProcessStartInfo("python3",
                $"\"{Stubs}/standin.py\" --port {port} --manifest \"{Manifest}\" --inbox \"{Inbox}\" --token {Token}")
            { UseShellExecute = false, RedirectStandardOutput = true });
            Process.StandardOutput.ReadLine();   // "listening" — the port is open

            Url = $"http://127.0.0.1:{port}";
            Environment.SetEnvironmentVariable("WETAX_VERSION_URL", Url + "/wetax_version.json");
            Environment.SetEnvironmentVariable("WETAX_SITE_URL", Url);
            Environment.SetEnvironmentVariable("WETAX_TELEGRAM_URL", Url);
            Environment.SetEnvironmentVariable("WETAX_TELEGRAM_TOKEN", Token);
            Environment.SetEnvironmentVariable("WETAX_TELEGRAM_CHAT", "1000");
            Environment.SetEnvironmentVariable("SE_CHROMEDRIVER",
                Environment.GetEnvironmentVariable("SE_CHROMEDRIVER") ?? "/usr/bin/chromedriver");
        }

        public static void Start() { }

        // A private member of the program's own classes (a control, the browser driver).
        public static T Private<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
    }

    /// <summary>
    /// Shared by the test classes: starts the stand-in before their first test and ends it after their last.
    /// </summary>
    [CollectionDefinition(nameof(StandIn))]
    public class StandInRun : ICollectionFixture<StandInRun>, IDisposable
    {
        public StandInRun() => StandIn.Start();
        public void Dispose() { try { StandIn.Process.Kill(); } catch { } }
    }
}
