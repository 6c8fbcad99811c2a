/*
 * Runs Lornetro.exe under mono in a throwaway HOME and checks what a plain start and a background
 * start leave behind, using an HTTP health probe on loopback port 8787 and xdotool window
 * searches. Each test creates an App and polls with Eventually until a condition holds or time
 * runs out. Disposing the App kills the process, stops any gateway still answering and deletes the
 * folder, so the next test starts with the shared port free.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

namespace Lornetro.Tests
{
    // One class, so the tests that use the gateway's port 8787 never run side by side.
    public class WindowTests
    {
        /// <summary>
        /// Climbs four levels from the test output directory to the app's Debug build; the same
        /// path must appear quoted in the Run entry.
        /// </summary>
        static readonly string Exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "..", "..", "..", "..", "src", "app", "bin", "Debug", "net48", "Lornetro.exe"));

        [Fact]
        public void StartOpensTheWindowAndKeepsTheTrayAtLogin()
        {
            using (var app = new App())
            {
                Assert.True(WindowAppears("Lornetro LLM Gateway", false, 20));
                // Mono stores the registry as XML under HOME/.mono, so this App's own per-user Run
                // key is read directly from that file.
                string values = Path.Combine(app.Folder, ".mono", "registry", "CurrentUser", "software",
                    "microsoft", "windows", "currentversion", "run", "values.xml");
                // Single fails the test if the tray entry is missing or duplicated.
                XElement run = XDocument.Load(values).Root.Elements("value")
                    .Single(value => (string)value.Attribute("name") == "Lornetro LLM Gateway Tray");
                Assert.Equal("\"" + Exe + "\" --background", run.Value);
            }
        }

        [Fact]
        public void LaunchLeavesTheGatewayServing()
        {
            using (new App())
            {
                Assert.True(Eventually(GatewayAnswers, 20));
                // By now the launcher has printed the address and exited; a failure would show here.
                Assert.False(WindowAppears("Lornetro LLM Gateway could not start", false, 5));
            }
        }

        [Fact]
        public void LauncherFailureIsShown()
        {
            // Holding the port with a listener that accepts and closes every connection keeps the
            // launcher from taking 8787, and the health probe fails rather than answering.
            var listener = new TcpListener(IPAddress.Loopback, 8787);
            listener.Start();
            Task.Run(() => { while (true) { listener.AcceptTcpClient().Close(); } });
            try
            {
                using (new App())
                {
                    Assert.True(WindowAppears("Lornetro LLM Gateway could not start", false, 30));
                }
            }
            finally { listener.Stop(); }
        }

        [Fact]
        public void BackgroundStartShowsOnlyTheTray()
        {
            using (var app = new App("--background"))
            {
                // A background start must not bring up the gateway, so six seconds of polling must
                // pass with no health answer.
                Assert.False(Eventually(GatewayAnswers, 6));
                // Only a visible window fails here; a hidden one with that title is allowed.
                Assert.False(WindowAppears("Lornetro LLM Gateway", true, 1));
                Assert.False(app.Process.HasExited);
            }
        }

        // Lornetro.exe under mono with its own HOME (and so its own registry) and LORNETRO_HOME.
        sealed class App : IDisposable
        {
            public readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            public readonly Process Process;

            public App(string arguments = "")
            {
                var start = new ProcessStartInfo("mono", "\"" + Exe + "\" " + arguments) { UseShellExecute = false };
                start.EnvironmentVariables["HOME"] = Folder;
                start.EnvironmentVariables["LORNETRO_HOME"] = Path.Combine(Folder, "home");
                Directory.CreateDirectory(Folder);
                Process = Process.Start(start);
            }

            public void Dispose()
            {
                // The gateway outlives the killed process, so it is stopped separately below.
                Process.Kill();
                Process.WaitForExit();
                // A gateway that this run started keeps serving on its own: stop it for the next test.
                if (Eventually(GatewayAnswers, 5))
                {
                    var stop = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:8787/stop");
                    stop.Method = "POST";
                    // Without a proxy, the request goes straight to loopback.
                    stop.Proxy = null;
                    stop.GetResponse().Dispose();
                    Eventually(() => !GatewayAnswers(), 5);
                }
                // The recursive delete also removes the private registry and LORNETRO_HOME.
                Directory.Delete(Folder, true);
            }
        }

        static bool GatewayAnswers()
        {
            try
            {
                var probe = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:8787/health");
                probe.Timeout = 1000;
                probe.Proxy = null;
                using (var response = (HttpWebResponse)probe.GetResponse())
                {
                    return response.StatusCode == HttpStatusCode.OK;
                }
            }
            catch (WebException) { return false; }
        }

        static bool WindowAppears(string title, bool onlyVisible, int seconds)
        {
            return Eventually(() =>
            {
                // The title is anchored with ^ and $, so the main title does not match the longer
                // failure title.
                var search = new ProcessStartInfo("xdotool",
                    "search " + (onlyVisible ? "--onlyvisible " : "") + "--name \"^" + title + "$\"")
                { UseShellExecute = false, RedirectStandardOutput = true };
                using (Process xdotool = Process.Start(search))
                {
                    string found = xdotool.StandardOutput.ReadToEnd();
                    xdotool.WaitForExit();
                    // Any window id printed counts as found.
                    return found.Trim().Length > 0;
                }
            }, seconds);
        }

        /// <summary>
        /// The condition runs at least once, even for zero seconds, with 250 ms between tries. With
        /// seconds 1, that is about four checks, and the wait can run past the limit by one check
        /// plus one sleep.
        /// </summary>
        static bool Eventually(Func<bool> condition, int seconds)
        {
            var clock = Stopwatch.StartNew();
            do
            {
                if (condition()) { return true; }
                Thread.Sleep(250);
            }
            while (clock.Elapsed.TotalSeconds < seconds);
            return false;
        }
    }
}
