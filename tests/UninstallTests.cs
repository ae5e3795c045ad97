/*
 * Runs the uninstaller as a child process against a registry that Mono keeps as files. Each test
 * writes keys into the shared Store, then Run copies the stub setup in as the beta bundle's cached
 * exe, moves the written LocalMachine tree into the test's own folder, points the child's registry
 * and temp directory there, and returns its output lines. Writes must come before Run, because Run
 * moves the tree out of Store.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;

using Microsoft.Win32;

using Xunit;

namespace ExpertBetaUninstaller.Tests {

    public class UninstallTests {

        private const string SuiteCode = "{96CECCEC-96F8-4644-A256-C27C157BD8BE}";
        private const string Uninstall = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\";

        // Mono reads MONO_REGISTRY_PATH once a process: keys are written here, then moved to each run's folder.
        private static readonly string Store = NewFolder();

        static UninstallTests() {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Store);
        }

        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder for the
        /// registry tree, the bundle copy and temp files.
        /// </summary>
        private readonly string _folder = NewFolder();

        private static string NewFolder() {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        }

        private string Bundle => Path.Combine(_folder, "beta-bundle.exe");

        private static void Write(string key, string name, object value) {
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key)) {
                k.SetValue(name, value);
                k.Flush();
            }
        }

        private string[] Run() {
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZenteLor Suite Setup.exe"), Bundle);
            // Moving rather than copying leaves Store empty for the next test's writes.
            Directory.Move(Path.Combine(Store, "LocalMachine"), Path.Combine(_folder, "LocalMachine"));
            var start = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExpertBetaUninstaller.exe")) {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = _folder;
            // Sends the child's trace messages to standard output, which is how the second test's
            // "Failed to read subkey" line reaches the returned lines.
            start.EnvironmentVariables["MONO_TRACE_LISTENER"] = "Console.Out";
            start.EnvironmentVariables["TMPDIR"] = _folder;
            using (Process program = Process.Start(start)) {
                string output = program.StandardOutput.ReadToEnd();
                program.WaitForExit();
                // Splitting on both characters and dropping empty entries also handles \r\n line
                // endings.
                return output.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        private string InstallLanguage() {
            string values = Path.Combine(_folder, "LocalMachine", "software", "zentelor", "zentelorexpert", "values.xml");
            // Mono stores each key under a lowercased path with a values.xml file; Single throws
            // if the name is missing or appears twice.
            return XDocument.Load(values).Descendants("value").Single(v => (string)v.Attribute("name") == "InstallLanguage").Value;
        }

        [Fact]
        public void BetaBundleIsUninstalledAfterTheSuiteSetupIsStarted() {
            Write(Uninstall + "beta", "BundleUpgradeCode", new[] { SuiteCode });
            Write(Uninstall + "beta", "BundleCachePath", Bundle);

            string[] lines = Run();

            // No language was written in this test, yet "english" is expected to be stored.
            Assert.Equal("english", InstallLanguage());
            string setup = lines.First(l => l.StartsWith("ZenteLor Suite Setup.exe "));
            // The stub echoes its argument, a temp file path that must lie in the test folder and
            // be gone once the child exits.
            string tempFile = setup.Substring("ZenteLor Suite Setup.exe ".Length);
            Assert.Equal(_folder, Path.GetDirectoryName(tempFile));
            Assert.False(File.Exists(tempFile));
            Assert.Single(lines, "beta-bundle.exe /uninstall");
        }

        [Fact]
        public void SubkeysWithoutTheSuiteCodeOrWithAMalformedOneAreSkipped() {
            Write(Uninstall + "nocode", "BundleCachePath", Bundle);
            Write(Uninstall + "other", "BundleUpgradeCode", new[] { "{11111111-2222-3333-4444-555555555555}" });
            Write(Uninstall + "other", "BundleCachePath", Bundle);
            // The malformed code comes before the valid suite code, and the subkey is still
            // expected to be skipped.
            Write(Uninstall + "malformed", "BundleUpgradeCode", new[] { "not-a-guid", SuiteCode });
            Write(Uninstall + "malformed", "BundleCachePath", Bundle);
            Write("SOFTWARE\\ZenteLor\\ZenteLorExpert", "InstallLanguage", "german");

            string[] lines = Run();

            // The only expected output is the malformed subkey's message, with no setup or
            // uninstall lines, and the written language is kept.
            Assert.Equal(new[] { "Failed to read subkey : malformed" }, lines);
            Assert.Equal("german", InstallLanguage());
        }
    }
}
