/*
 * Turns a product's file checks into report lines, skipping a file whose size, version and hash
 * all match and otherwise sorting it into user data, missing, newer system file or a list of
 * differences. Each line passes through AddLine, which raises MatchType along the Severity order,
 * so the report keeps the worst state seen.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using LormeRex.Properties;

namespace LormeRex
{
    /// <summary>
    /// One product's part of the report, fed by the verifier's AddFile events: the lines of what
    /// differs, and the worst result found.
    /// </summary>
    internal sealed class SoftwareProductReport : ISoftwareProductReport
    {
        /// <summary>
        /// Note numbers shared with FormMain, which adds a footnote for each number that some line
        /// refers to.
        /// </summary>
        public const int UserDataNote = 1;
        public const int SystemDirectoryNote = 2;

        /// <summary>
        /// The results from best to worst.
        /// </summary>
        private static readonly MatchState[] Severity =
        {
            MatchState.AllMatch,
            MatchState.AllMatchAndProtected,
            MatchState.AllMatchAndNewerSystemFiles,
            MatchState.AllMatchAndUserModifiedFiles,
            MatchState.NoQualificationInformation,
            MatchState.MissingFile,
            MatchState.NotMatchingFile
        };

        public SoftwareProductReport(string productName, Version version)
        {
            ProductName = productName;
            Version = version;
            Html = new StringBuilder();
            MatchType = MatchState.AllMatch;
            AllFilesMatch = true;
        }

        public string ProductName { get; set; }
        public Version Version { get; set; }
        public StringBuilder Html { get; set; }
        public bool AllFilesMatch { get; set; }
        public MatchState MatchType { get; set; }

        public void AddFile(AddFileEventArgs file)
        {
            if (file == null) { throw new ArgumentNullException("file"); }

            // A line that carries only FilePath is a message of the verifier.
            if (file.SizeExpected == 0 && file.VersionExpected == null)
            {
                // The Item_Invalid message counts as a missing file; any other message as missing
                // qualification information.
                AddLine(file.FilePath, string.Empty,
                    file.FilePath == Resources.Item_Invalid ? MatchState.MissingFile : MatchState.NoQualificationInformation);
                return;
            }

            var exists = file.Exists;
            // Disk is read only for an existing file; a missing one compares as size -1 and an
            // empty version, and a null expected version compares as empty.
            var sizeFound = exists ? file.SizeFound : -1;
            var versionFound = exists ? file.VersionFound : string.Empty;
            var versionExpected = file.VersionExpected ?? string.Empty;
            if (exists && sizeFound == file.SizeExpected && versionFound == versionExpected && file.HashValid) return;

            // User data is reported as a note even when the file is missing, because this test
            // comes first.
            if (file.UserData)
            {
                AddLine(file.FilePath, SeeNote(UserDataNote), MatchState.AllMatchAndUserModifiedFiles);
            }
            else if (!exists)
            {
                AddLine(file.FilePath, Resources.Item_Missing, MatchState.MissingFile);
            }
            else if (IsInSystemFolder(file.FilePath) && IsNewer(versionFound, versionExpected))
            {
                // Reached for an existing file under the system folder whose found version parses
                // higher, e.g. 10.0.2 found against 10.0.1 expected.
                AddLine(file.FilePath, SeeNote(SystemDirectoryNote), MatchState.AllMatchAndNewerSystemFiles);
            }
            else
            {
                // For example, size 2048 found against 1024, the same version and a bad hash give
                // the size and bad-hash items joined by a comma.
                var differences = new List<string>();
                if (sizeFound < 0) differences.Add(Resources.Item_UnknownSize);
                else if (sizeFound != file.SizeExpected)
                    differences.Add(string.Format(Resources.Item_SizeFound, sizeFound.ToString(CultureInfo.CurrentCulture)));
                if (versionFound != versionExpected) differences.Add(string.Format(Resources.Item_VersionFound, versionFound));
                if (!file.HashValid) differences.Add(Resources.Item_BadHash);
                AddLine(file.FilePath, string.Join(", ", differences), MatchState.NotMatchingFile);
            }
        }

        /// <summary>
        /// The text that refers a line to a note of the page.
        /// </summary>
        internal static string SeeNote(int note)
        {
            return string.Format(Resources.Item_SeeNote, note);
        }

        private static bool IsInSystemFolder(string path)
        {
            var system = Environment.GetFolderPath(Environment.SpecialFolder.System);
            // Subfolders count too, since only the start of the directory path is compared,
            // ignoring case.
            return !string.IsNullOrEmpty(system) &&
                   Path.GetDirectoryName(path)?.StartsWith(system, StringComparison.OrdinalIgnoreCase) == true;
        }

        private static bool IsNewer(string versionFound, string versionExpected)
        {
            // False when either version does not parse, such as an empty string, so the file falls
            // through to the difference list.
            return Version.TryParse(versionFound, out var found) && Version.TryParse(versionExpected, out var expected) &&
                   found > expected;
        }

        private void AddLine(string text, string detail, MatchState state)
        {
            Html.AppendFormat(Resources.FileEntry, WebUtility.HtmlEncode(text), WebUtility.HtmlEncode(detail));
            if (Array.IndexOf(Severity, state) > Array.IndexOf(Severity, MatchType))
            {
                MatchType = state;
            }

            // The four states before NoQualificationInformation keep AllFilesMatch true: a
            // user-data line (index 3) leaves it true, while a missing file (index 5) sets it
            // false for good, since MatchType never improves.
            AllFilesMatch = Array.IndexOf(Severity, MatchType) < Array.IndexOf(Severity, MatchState.NoQualificationInformation);
        }
    }
}
