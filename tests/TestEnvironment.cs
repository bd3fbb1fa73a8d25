/*
 * Gives each test a fresh folder under the temp path and points the process at it. XDG_DATA_HOME
 * sets where the data folder lives, WINDOWS_INSTALLER_PRODUCTS names the installed-products file,
 * and the stubs folder goes at the front of PATH so that programs are looked up there first. The
 * class also writes the settings file beside the program, builds packages with wixl, works out a
 * package's description name, and runs outside programs that must exit with 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Deployment.WindowsInstaller;

namespace LormeRex.Tests
{
    /// <summary>
    /// A temp folder for one test, with the data folder, the settings (Contoso approved), the stand-ins
    /// on PATH and the installed-products file pointed at it.
    /// </summary>
    internal sealed class TestEnvironment : IDisposable
    {
        /// <summary>
        /// Looked up once per process.
        /// </summary>
        private static readonly string Stubs = FindStubs();

        public TestEnvironment()
        {
            Root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "lormerex-test-" + Guid.NewGuid().ToString("N"))).FullName;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("WINDOWS_INSTALLER_PRODUCTS", Path.Combine(Root, "products.xml"));
            var path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
            // The prefix check keeps PATH from growing by one entry for each new environment.
            if (!path.StartsWith(Stubs)) Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + path);
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LormeRex.settings.xml"),
                "<Settings><Publishers><Publisher>Contoso</Publisher></Publishers></Settings>");
            // Created after XDG_DATA_HOME is set, so the data folder lands inside Root.
            Directory.CreateDirectory(Configuration.DataFolder);
        }

        public string Root { get; }

        /// <summary>
        /// Builds data/product.wxs with wixl into folder/name.msi; returns its path.
        /// </summary>
        public string BuildPackage(string folder, string name, string productCode, string manufacturer, string version = "1.2.3")
        {
            var target = Directory.CreateDirectory(Path.Combine(Root, folder)).FullName;
            // readme.txt is rewritten in Root, which is wixl's working directory, before each
            // build.
            File.WriteAllText(Path.Combine(Root, "readme.txt"), "hello\n");
            var msi = Path.Combine(target, name + ".msi");
            var wxs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "product.wxs");
            // Each package gets a fresh component GUID; the version defaults to 1.2.3.
            Run("wixl", $"-D ProductCode={productCode} -D \"Name={name}\" -D Version={version} -D \"Manufacturer={manufacturer}\" " +
                        $"-D ComponentCode={{{Guid.NewGuid()}}} -o \"{msi}\" \"{wxs}\"");
            return msi;
        }

        /// <summary>
        /// The name that the converter gives the description of a package.
        /// </summary>
        public static string XmlName(string msi)
        {
            using (var database = new Database(msi))
            using (var view = database.OpenView("SELECT `Property`, `Value` FROM `Property`"))
            {
                view.Execute();
                string productCode = null, version = null;
                for (var rec = view.Fetch(); rec != null; rec = view.Fetch())
                {
                    if (rec.GetString("Property") == "ProductCode") productCode = rec.GetString("Value");
                    if (rec.GetString("Property") == "ProductVersion") version = rec.GetString("Value");
                }

                // SummaryInfo.RevisionNumber holds the package code of an installer package; a
                // property that is not found leaves an empty part in the name.
                return $"{database.SummaryInfo.RevisionNumber}_{productCode}_{version}.xml";
            }
        }

        public void WriteProducts(string products)
        {
            // Replaces the whole products file with the given Product elements wrapped in a
            // Products root.
            File.WriteAllText(Environment.GetEnvironmentVariable("WINDOWS_INSTALLER_PRODUCTS"), "<Products>" + products + "</Products>");
        }

        public void Dispose()
        {
            // Only Root is removed; the environment variables, PATH and the settings file stay as
            // they were set.
            Directory.Delete(Root, true);
        }

        public void Run(string program, string arguments)
        {
            var start = new ProcessStartInfo(program, arguments) { UseShellExecute = false, WorkingDirectory = Root };
            using (var process = Process.Start(start))
            {
                process.WaitForExit();
                // A non-zero exit throws with the command line, so the test fails during setup.
                if (process.ExitCode != 0) throw new InvalidOperationException(program + " " + arguments);
            }
        }

        private static string FindStubs()
        {
            var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (folder != null && !File.Exists(Path.Combine(folder.FullName, "stubs", "msiexec.exe"))) folder = folder.Parent;
            return Path.Combine(folder?.FullName ?? ".", "stubs");
        }
    }
}
