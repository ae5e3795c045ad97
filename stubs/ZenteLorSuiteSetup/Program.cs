// Stand-in for the suite's setup bundle, and, copied under another name, for a beta bundle's
// cached exe: it installs nothing, it prints its own file name and its arguments and exits 0.
using System;
using System.IO;
using System.Reflection;

namespace ZenteLorSuiteSetup {

    internal static class Program {

        private static void Main(string[] args) {
            Console.WriteLine(Path.GetFileName(Assembly.GetEntryAssembly().Location) + " " + string.Join(" ", args));
        }
    }
}
