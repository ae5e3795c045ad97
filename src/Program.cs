/*
 * Scans the 32-bit view of the machine-wide Uninstall registry key for entries whose
 * BundleUpgradeCode list contains one fixed GUID. For each match, it sets InstallLanguage under a
 * suite key to "english", starts a setup executable from this assembly's folder with a temp file
 * path as its argument, then runs the entry's cached bundle with "/uninstall". Errors only go to
 * Trace: a failing subkey is skipped, any other failure ends the scan, and the temp file is
 * deleted either way.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

using Microsoft.Win32;


namespace ExpertBetaUninstaller {

    internal static class Program {

        [STAThread]
        private static void Main() {
            // Starts empty so the finally block has a value for File.Delete even if
            // GetTempFileName throws; deleting "" throws and is swallowed there.
            var outputPath = "";

            try {
                outputPath = Path.GetTempFileName();
                Guid suiteBundleUpgradeGuid = Guid.Parse("{96CECCEC-96F8-4644-A256-C27C157BD8BE}");
                // On 64-bit Windows the Registry32 view reads the WOW6432Node entries, where
                // 32-bit bundles register.
                RegistryKey localMachine32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                RegistryKey uninstallKey = localMachine32.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall");

                // If the Uninstall key cannot be opened, uninstallKey is null and this throws into
                // the outer catch, ending the run.
                foreach (string subKeyName in uninstallKey.GetSubKeyNames()) {
                    try {
                        using RegistryKey key = uninstallKey.OpenSubKey(subKeyName);
                        if (key == null) {
                            continue;
                        }

                        // A multi-string value comes back as string[]; entries lacking the value
                        // give null and are skipped.
                        var codes = key.GetValue("BundleUpgradeCode", null) as System.Collections.IEnumerable;
                        if (codes == null) {
                            continue;
                        }

                        foreach (object code in codes) {
                            // Guid.Parse throws on a non-GUID entry, so the inner catch logs it
                            // and the rest of this subkey is skipped.
                            if (code != null && Guid.Parse(code.ToString()) == suiteBundleUpgradeGuid) {
                                var suiteBundleRegistryAccessRule = new System.Security.AccessControl.RegistrySecurity();
                                RegistryKey suiteRegistry = localMachine32.OpenSubKey("SOFTWARE\\ZenteLor\\ZenteLorExpert", true);
                                if (suiteRegistry == null) {
                                    // CreateSubKey's result is closed at once; the key is reopened
                                    // writable so SetValue can follow.
                                    localMachine32.CreateSubKey("SOFTWARE\\ZenteLor\\ZenteLorExpert").Close();
                                    suiteRegistry = localMachine32.OpenSubKey("SOFTWARE\\ZenteLor\\ZenteLorExpert", true);
                                }

                                using (suiteRegistry) {
                                    // Writes only when the value is absent or differs, so an
                                    // existing "english" is left as is.
                                    if (suiteRegistry.GetValue("InstallLanguage", null) == null || suiteRegistry.GetValue("InstallLanguage", null).ToString() != "english") {
                                        suiteRegistry.SetValue("InstallLanguage", "english");
                                    }
                                }

                                string dllDir = GetAssemblyDirectory();
                                Process.Start(Path.Combine(dllDir, "ZenteLor Suite Setup.exe"), outputPath);
                                Process.Start(Path.Combine(dllDir, "ZenteLor Suite Setup.exe"), outputPath);
                                using Process bundle = Process.Start(key.GetValue("BundleCachePath").ToString(), "/uninstall");
                                bundle.WaitForExit();
                            }
                        }
                    } catch (Exception) {
                        Trace.WriteLine("Failed to read subkey : " + subKeyName);
                    }
                }
            } catch (Exception e) {
                Trace.WriteLine("TryUninstallExpertBeta failed, Exception :" + e);
            } finally {
                try {
                    File.Delete(outputPath);
                } catch (Exception) {
                }

            }
        }

        /// <summary>
        /// CodeBase is a file URI; UriBuilder takes its path and UnescapeDataString turns escapes
        /// such as %20 back into spaces before the directory is taken.
        /// </summary>
        private static string GetAssemblyDirectory() {
            var uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
            return Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
        }
    }
}
