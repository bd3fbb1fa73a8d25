/*
 * Drives the package converter end to end. Each test builds real installer packages through
 * TestEnvironment, then runs either the program's entry point with command-line switches or an
 * MsiConverter directly, and checks the description files left in the output folder or in
 * Configuration.XmlFileFolder. Expected file names always come from TestEnvironment.XmlName, so
 * assertions compare against names read back from the packages themselves. Status text reaches the
 * tests only through UpdateStatus, and answers to questions go through PromptUser and
 * PromptResult. The tests read results right after Start(false) returns, so they rely on that call
 * running the whole conversion first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace LormeRex.Tests
{
    public class ConvertTests
    {
        /// <summary>
        /// Product code of the main package in most tests; it only has to differ from the other
        /// codes built in the same test.
        /// </summary>
        private const string ContosoCode = "{C0000000-0000-0000-0000-000000000001}";

        [Fact]
        public void AutoScanWritesTheDescriptionOfEachApprovedPackage()
        {
            using (var environment = new TestEnvironment())
            {
                // Two packages in sibling folders plus an exe that is not a package; only the
                // first manufacturer is on the approved list, so exactly one description should be
                // written.
                var contoso = environment.BuildPackage("root/a", "Contoso App", ContosoCode, "Contoso Ltd");
                environment.BuildPackage("root/b", "Fabrikam Tool", "{C0000000-0000-0000-0000-000000000002}", "Fabrikam");
                // The scan meets this non-package file but must neither stop on it nor write
                // anything for it.
                File.WriteAllText(Path.Combine(environment.Root, "root", "tool.exe"), "not an installer");
                var output = Directory.CreateDirectory(Path.Combine(environment.Root, "out")).FullName;
                // Snapshot of the tmp* folders in the temp path, so the test can check at the end
                // that the run left no new temp folder behind.
                var tempBefore = TempFolders();

                // Uses the '=' form of the output switch; a later test uses the ':' form.
                RunProgram("/autoscan", "/outputpath=" + output, Path.Combine(environment.Root, "root"));

                var written = Directory.GetFiles(output).Select(Path.GetFileName);
                // Only the approved package's description, named as XmlName gives it, is in the
                // output folder.
                Assert.Equal(new[] { TestEnvironment.XmlName(contoso) }, written);
                var xml = File.ReadAllText(Path.Combine(output, TestEnvironment.XmlName(contoso)));
                // The description carries the product code, the Complete feature and readme.txt
                // from data/product.wxs, whose six bytes are "hello" plus a newline, and the file
                // hash in colon-separated form.
                Assert.Contains("<ProductGUID>" + ContosoCode + "</ProductGUID>", xml);
                Assert.Contains("<FeatureName>Complete</FeatureName>", xml);
                Assert.Contains("<FileName>readme.txt</FileName>", xml);
                Assert.Contains("<FileSize>6</FileSize>", xml);
                Assert.Contains("<FileHash>-915761999:886215204:-1271569796:-2079235630</FileHash>", xml);
                Assert.Empty(TempFolders().Except(tempBefore));
            }
        }

        [Fact]
        public void AutoScanGoesOnPastAFailedSetupAndASecondDirectoryRoot()
        {
            using (var environment = new TestEnvironment())
            {
                var contoso = environment.BuildPackage("root/a", "Contoso App", ContosoCode, "Contoso Ltd");
                // Adds a second Directory row with an empty parent, so the package has two
                // directory roots and must still be converted.
                environment.Run("msibuild", $"\"{contoso}\" -q \"INSERT INTO Directory (Directory, Directory_Parent, DefaultDir) VALUES ('OTHERROOT', '', 'Other')\"");
                // A setup program that exits with 1, compiled with mcs into a folder beside the
                // package, so that one setup fails during the scan.
                File.WriteAllText(Path.Combine(environment.Root, "setup.cs"), "class Setup { static int Main() { return 1; } }");
                Directory.CreateDirectory(Path.Combine(environment.Root, "root", "b"));
                environment.Run("mcs", "\"-out:root/b/InstallShield Setup.exe\" setup.cs");
                // No OutputFolder is set, so the description is expected in
                // Configuration.XmlFileFolder.
                var converter = new MsiConverter { AutoScan = true, RootDirectory = Path.Combine(environment.Root, "root") };
                string status = null;
                // Only the last status message is kept.
                converter.UpdateStatus += (s, e) => status = e.Message;

                // With true, the run goes on in the background, as the polling of IsRunning for up
                // to 60 seconds assumes; Stop(true) runs whether or not that wait ended in time.
                converter.Start(true);
                var ended = SpinWait.SpinUntil(() => !converter.IsRunning, 60000);
                converter.Stop(true);

                Assert.True(ended);
                // The run must end with the completed message, despite the failed setup and the
                // second root.
                Assert.Equal(Properties.Resources.Convert_Completed, status);
                Assert.True(File.Exists(Path.Combine(Configuration.XmlFileFolder, TestEnvironment.XmlName(contoso))));
            }
        }

        [Fact]
        public void AutoScanSwitchesChooseTheOutputFolderAndKeepTheTempFolders()
        {
            using (var environment = new TestEnvironment())
            {
                // Built straight into root, so root is the folder that holds the package.
                var contoso = environment.BuildPackage("root", "Contoso App", ContosoCode, "Contoso Ltd");
                var root = Path.GetDirectoryName(contoso);
                var output = Directory.CreateDirectory(Path.Combine(environment.Root, "out")).FullName;
                var tempBefore = TempFolders();

                // The first run uses the ':' output switch and /noclean; the second run has no
                // output switch, so its description goes to Configuration.XmlFileFolder.
                RunProgram("/autoscan", "/outputpath:" + output, "/noclean", root);
                RunProgram("/autoscan", root);

                Assert.True(File.Exists(Path.Combine(output, TestEnvironment.XmlName(contoso))));
                Assert.True(File.Exists(Path.Combine(Configuration.XmlFileFolder, TestEnvironment.XmlName(contoso))));
                // Only the /noclean run leaves a new temp folder, and it holds a copy of the
                // package under its own name; the test deletes it because Dispose removes only
                // Root.
                var kept = TempFolders().Except(tempBefore).ToList();
                Assert.Single(kept);
                Assert.True(File.Exists(Path.Combine(kept[0], "Contoso App.msi")));
                Directory.Delete(kept[0], true);
            }
        }

        [Fact]
        public void ConverterCopiesShippedXmlSkipsRemoveOnlyAndKeepsExistingOutput()
        {
            using (var environment = new TestEnvironment())
            {
                // Three packages, one for each skip rule: a description shipped beside the package
                // is copied, a setup.txt whose [FileSettings] section sets MSIMode to RemoveOnly
                // blocks conversion, and a description already in the output folder is left alone.
                var shipped = environment.BuildPackage("root/shipped", "Shipped", "{C0000000-0000-0000-0000-000000000003}", "Contoso");
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(shipped), TestEnvironment.XmlName(shipped)), "<Shipped />");
                var removeOnly = environment.BuildPackage("root/removeonly", "Remove Only", "{C0000000-0000-0000-0000-000000000004}", "Contoso");
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(removeOnly), "setup.txt"), "[FileSettings]\nMSIMode=RemoveOnly\n");
                var existing = environment.BuildPackage("root/existing", "Existing", "{C0000000-0000-0000-0000-000000000005}", "Contoso");
                var output = Directory.CreateDirectory(Path.Combine(environment.Root, "out")).FullName;
                File.WriteAllText(Path.Combine(output, TestEnvironment.XmlName(existing)), "<Existing />");

                new MsiConverter { AutoScan = true, OutputFolder = output, RootDirectory = Path.Combine(environment.Root, "root") }.Start(false);

                // The placeholder contents show that the shipped file was copied, not generated
                // again.
                Assert.Equal("<Shipped />", File.ReadAllText(Path.Combine(output, TestEnvironment.XmlName(shipped))));
                Assert.False(File.Exists(Path.Combine(output, TestEnvironment.XmlName(removeOnly))));
                Assert.Equal("<Existing />", File.ReadAllText(Path.Combine(output, TestEnvironment.XmlName(existing))));
            }
        }

        /// <summary>
        /// Starting from one listed product, the converter asks once whether to convert the whole
        /// folder; Yes converts both packages under root and No converts only the chosen one,
        /// giving 2 or 1 files.
        /// </summary>
        [Theory]
        [InlineData(DialogResult.Yes, 2)]
        [InlineData(DialogResult.No, 1)]
        public void ConvertCommandAsksWhetherToConvertTheWholeFolder(DialogResult answer, int expected)
        {
            using (var environment = new TestEnvironment())
            {
                var product = environment.BuildPackage("root/a", "Contoso App", ContosoCode, "Contoso Ltd");
                environment.BuildPackage("root/b", "Contoso Other", "{C0000000-0000-0000-0000-000000000006}", "Contoso Ltd");
                // Listed rebuilds, from the package's description file name, the event a scan
                // would report.
                var converter = FormMain.CreateConverter(Listed(product), Path.Combine(environment.Root, "root"));
                var prompts = new List<string>();
                converter.PromptUser += (s, e) =>
                {
                    prompts.Add(e.Prompt);
                    // The answer is stored inside the handler, before control returns to the
                    // converter.
                    converter.PromptResult = answer;
                };

                converter.Start(false);

                Assert.Equal(new[] { Properties.Resources.Prompt_ConvertDirectory }, prompts);
                Assert.Equal(expected, Directory.GetFiles(Configuration.XmlFileFolder).Length);
                Assert.True(File.Exists(Path.Combine(Configuration.XmlFileFolder, TestEnvironment.XmlName(product))));
            }
        }

        [Fact]
        public void ConvertEndsWithProductNotFoundOrCanceled()
        {
            using (var environment = new TestEnvironment())
            {
                var product = environment.BuildPackage("root", "Contoso App", ContosoCode, "Contoso Ltd");
                // A random package code with the real product code and version 1.2.3, so no
                // package under the folder matches and the run ends with Convert_ProductNotFound.
                var notThere = new AddProductEventArgs
                {
                    PackageCode = Guid.NewGuid().ToString("B"), ProductCode = ContosoCode, Version = new Version(1, 2, 3)
                };
                Assert.Equal(Properties.Resources.Convert_ProductNotFound, LastStatus(FormMain.CreateConverter(notThere, Path.GetDirectoryName(product))));

                var converter = FormMain.CreateConverter(Listed(product), Path.GetDirectoryName(product));
                converter.PromptUser += (s, e) =>
                {
                    // Stop is called inside the prompt and then Yes is answered; the converter
                    // must still end as canceled and write no file.
                    converter.Stop();
                    converter.PromptResult = DialogResult.Yes;
                };
                Assert.Equal(Properties.Resources.Convert_Canceled, LastStatus(converter));
                Assert.Empty(Directory.GetFiles(Configuration.XmlFileFolder));
            }
        }

        /// <summary>
        /// Runs the converter on the calling thread and returns the last status it raised, or null
        /// when it raised none.
        /// </summary>
        private static string LastStatus(MsiConverter converter)
        {
            string status = null;
            converter.UpdateStatus += (s, e) => status = e.Message;
            converter.Start(false);
            return status;
        }

        /// <summary>
        /// Splits a name of the form packagecode_productcode_version.xml back into its three parts,
        /// so none of them may contain an underscore.
        /// </summary>
        private static AddProductEventArgs Listed(string msi)
        {
            var parts = Path.GetFileNameWithoutExtension(TestEnvironment.XmlName(msi)).Split('_');
            return new AddProductEventArgs { PackageCode = parts[0], ProductCode = parts[1], Version = Version.Parse(parts[2]) };
        }

        private static void RunProgram(params string[] args)
        {
            // Invokes the program's Main on this thread with the given switches; the assertions
            // after it expect the run to have ended.
            typeof(FormMain).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        private static List<string> TempFolders()
        {
            // Only folders named tmp* directly in the temp path are counted, so the
            // lormerex-test-* folders of TestEnvironment are not matched.
            return Directory.GetDirectories(Path.GetTempPath(), "tmp*").ToList();
        }
    }
}
