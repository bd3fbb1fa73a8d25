/*
 * Checks the installed-software report. Each product gets a SoftwareProductReport that is fed
 * AddFileEventArgs and ends in a MatchState with collected HTML rows; FormMain.BuildReport or an
 * automatic run then turns the reports into a page. The end-to-end test lists products in the file
 * named by WINDOWS_INSTALLER_PRODUCTS and writes matching descriptions into
 * Configuration.XmlFileFolder, each naming one component whose key path is a real file. The unit
 * tests feed files directly and check how missing, changed, user-data and undescribed files set
 * the state.
 */
using System;
using System.IO;
using LormeRex.Properties;
using Xunit;

namespace LormeRex.Tests
{
    public class ReportTests
    {
        [Fact]
        public void AutoReportWritesThePageOfEveryListedProduct()
        {
            using (var environment = new TestEnvironment())
            {
                // good.txt has the same contents as the readme whose hash the convert tests
                // expect, changed.txt is 8 bytes, and none.txt is never created.
                var installed = Directory.CreateDirectory(Path.Combine(environment.Root, "installed")).FullName;
                File.WriteAllText(Path.Combine(installed, "good.txt"), "hello\n");
                File.WriteAllText(Path.Combine(installed, "changed.txt"), "changed\n");
                environment.WriteProducts(
                    Product("1", "Good App", installed, "good.txt") + Product("2", "Changed App", installed, "changed.txt") +
                    Product("3", "Undescribed App", installed, "none.txt"));
                // The third product gets no description, so it should show
                // NoQualificationInformation.
                WriteDescription("1", "Good App", "good.txt");
                WriteDescription("2", "Changed App", "changed.txt");

                // AutoGenerateReport makes the window write Report.html into
                // Configuration.DataFolder during ShowDialog; the test relies on the dialog then
                // closing by itself.
                using (var window = new FormMain { AutoGenerateReport = true })
                {
                    window.ShowDialog();
                }

                var page = File.ReadAllText(Path.Combine(Configuration.DataFolder, "Report.html"));
                // Each product heading is followed by a div whose class is the name of its
                // MatchState.
                Assert.Contains("<h2>Good App 1.0.0</h2><div class=\"result AllMatch\">", page);
                Assert.Contains("<h2>Changed App 1.0.0</h2><div class=\"result NotMatchingFile\">", page);
                // The changed file's row gives the key path, the size found (8) and the difference
                // in contents.
                Assert.Contains(Path.Combine(installed, "changed.txt") + " <b>size found 8, contents differ</b>", page);
                Assert.Contains("<h2>Undescribed App 1.0.0</h2><div class=\"result NoQualificationInformation\">", page);
                // The all-match summary must not appear once any product fails to match.
                Assert.DoesNotContain(Resources.AllProductsMatch, page);
            }
        }

        [Fact]
        public void MissingFilesAndInvalidComponentsGiveMissingFile()
        {
            // A path that does not exist gives MissingFile with the Item_Missing row, whatever
            // size and version were expected.
            var report = new SoftwareProductReport("App", new Version(1, 0));
            report.AddFile(new AddFileEventArgs { FilePath = "/nonexistent/file.txt", SizeExpected = 1, VersionExpected = "" });
            Assert.Equal(MatchState.MissingFile, report.MatchType);
            Assert.Contains(Resources.Item_Missing, report.Html.ToString());
            Assert.False(report.AllFilesMatch);

            report = new SoftwareProductReport("App", new Version(1, 0));
            // The Item_Invalid text used as a file path also counts as a missing file.
            report.AddFile(new AddFileEventArgs { FilePath = Resources.Item_Invalid });
            Assert.Equal(MatchState.MissingFile, report.MatchType);
        }

        [Fact]
        public void DifferencesInSizeVersionAndHashAreListed()
        {
            var versioned = typeof(ReportTests).Assembly.Location;
            var report = new SoftwareProductReport("App", new Version(1, 0));
            report.AddFile(new AddFileEventArgs
            {
                FilePath = versioned, SizeExpected = new FileInfo(versioned).Length, VersionExpected = "9.9.9.9", HashValid = true
            });
            Assert.Equal(MatchState.NotMatchingFile, report.MatchType);
            // The row quotes the version that a second AddFileEventArgs reads for the same path;
            // with HashValid set, no bad-hash row is added.
            Assert.Contains(string.Format(Resources.Item_VersionFound, new AddFileEventArgs { FilePath = versioned }.VersionFound), report.Html.ToString());
            Assert.DoesNotContain(Resources.Item_BadHash, report.Html.ToString());

            var matching = new SoftwareProductReport("App", new Version(1, 0));
            matching.AddFile(new AddFileEventArgs
            {
                FilePath = versioned, SizeExpected = new FileInfo(versioned).Length,
                VersionExpected = new AddFileEventArgs { FilePath = versioned }.VersionFound, HashValid = true
            });
            Assert.Equal(MatchState.AllMatch, matching.MatchType);
            Assert.Equal(0, matching.Html.Length);
        }

        [Fact]
        public void UserDataIsNotedAndTheWorstStateWins()
        {
            var report = new SoftwareProductReport("App", new Version(1, 0));
            // A missing file marked UserData is not counted as missing. The state becomes
            // AllMatchAndUserModifiedFiles, AllFilesMatch stays true, the row points to
            // UserDataNote, and the page adds Note_UserData.
            report.AddFile(new AddFileEventArgs { FilePath = "/nonexistent/user.ini", SizeExpected = 1, VersionExpected = "", UserData = true });
            Assert.Equal(MatchState.AllMatchAndUserModifiedFiles, report.MatchType);
            Assert.True(report.AllFilesMatch);
            Assert.Contains(string.Format(Resources.Item_SeeNote, SoftwareProductReport.UserDataNote), report.Html.ToString());
            Assert.Contains(Resources.Note_UserData, FormMain.BuildReport(new ISoftwareProductReport[] { report }));

            // After a real missing file, a later user-data file does not bring the state back; it
            // stays MissingFile.
            report.AddFile(new AddFileEventArgs { FilePath = "/nonexistent/file.txt", SizeExpected = 1, VersionExpected = "" });
            report.AddFile(new AddFileEventArgs { FilePath = "/nonexistent/other.ini", SizeExpected = 1, VersionExpected = "", UserData = true });
            Assert.Equal(MatchState.MissingFile, report.MatchType);
            Assert.False(report.AllFilesMatch);
        }

        [Fact]
        public void ProductWithoutDescriptionHasNoQualificationInformation()
        {
            var report = new SoftwareProductReport("App", new Version(1, 0, 0, 2));
            // Using Product_MissingQualification_Info as the path marks a product without a
            // description; the fourth version part selects the DisplayVersion_HotFix form of the
            // heading.
            report.AddFile(new AddFileEventArgs { FilePath = Resources.Product_MissingQualification_Info });
            Assert.Equal(MatchState.NoQualificationInformation, report.MatchType);
            Assert.False(report.AllFilesMatch);
            Assert.Contains("App " + string.Format(Resources.DisplayVersion_HotFix, 1, 0, 0, 2),
                FormMain.BuildReport(new ISoftwareProductReport[] { report }));
        }

        /// <summary>
        /// Builds one product entry; id is a single digit that completes both the product and the
        /// component GUIDs, and all products share one package code.
        /// </summary>
        private static string Product(string id, string name, string folder, string keyFile)
        {
            return $"<Product Code=\"{{D0000000-0000-0000-0000-00000000000{id}}}\" PackageCode=\"{{E0000000-0000-0000-0000-000000000000}}\" " +
                   $"Name=\"{name}\" Version=\"1.0.0\" Publisher=\"Contoso\"><Feature Name=\"Complete\" State=\"Local\" />" +
                   $"<Component Id=\"{{F0000000-0000-0000-0000-00000000000{id}}}\" KeyPath=\"{Path.Combine(folder, keyFile)}\" /></Product>";
        }

        /// <summary>
        /// Writes the description named packagecode_productcode_version.xml for product id, with
        /// one Complete feature holding one component and one file of size 6 with the fixed hash.
        /// </summary>
        private static void WriteDescription(string id, string name, string file)
        {
            File.WriteAllText(Path.Combine(Configuration.XmlFileFolder,
                    $"{{E0000000-0000-0000-0000-000000000000}}_{{D0000000-0000-0000-0000-00000000000{id}}}_1.0.0.xml"),
                $"<Installer><Product><ProductGUID>{{D0000000-0000-0000-0000-00000000000{id}}}</ProductGUID><ProductName>{name}</ProductName>" +
                "<ProductVersion>1.0.0</ProductVersion><Feature><FeatureName>Complete</FeatureName><Components><Component>" +
                $"<CompGUID>{{F0000000-0000-0000-0000-00000000000{id}}}</CompGUID><CompLocation>INSTALLDIR</CompLocation><Condition />" +
                $"<Attributes>0</Attributes><Files><File><FileName>{file}</FileName><FileVersion /><FileSize>6</FileSize>" +
                "<FileHash>-915761999:886215204:-1271569796:-2079235630</FileHash></File></Files></Component></Components></Feature>" +
                "</Product></Installer>");
        }
    }
}
