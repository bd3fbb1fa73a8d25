/*
 * Describes one product's report: name, version, HTML text built up in a StringBuilder, and how
 * its installed files compared with the expected ones.
 */
using System.Text;

namespace LormeRex
{
    public interface ISoftwareProductReport
    {
        string ProductName { get; set; }
        System.Version Version { get; set; }
        StringBuilder Html { get; set; }
        bool AllFilesMatch { get; set; }
        MatchState MatchType { get; set; }
    }

    public enum MatchState
    {
        NoQualificationInformation,
        AllMatch,
        AllMatchAndProtected,
        AllMatchAndNewerSystemFiles,
        AllMatchAndUserModifiedFiles,
        MissingFile,
        NotMatchingFile
    }
}
