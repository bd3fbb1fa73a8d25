/*
 * Turns Windows Installer packages into XML descriptions of their product, features, components
 * and files. It handles plain .msi files and InstallShield setup.exe wrappers, and writes the XML
 * to OutputFolder or, when that is null, Configuration.XmlFileFolder. ThreadProc runs on the
 * AsyncProcess worker. In interactive mode it first finds an installer matching TargetPkg, raises
 * PromptUser and blocks until PromptResult is set, then converts either the whole RootDirectory
 * tree or just that file. A package that needs converting is extracted by an administrative
 * install into a temp directory, cached per source path in _tempDirectoryDictionary. ConvertToXml
 * then walks the Feature, FeatureComponents, Component, File and MsiFileHash tables, resolving
 * file paths through the map it first stores in _directoryMap.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using LormeRex.Properties;
using Microsoft.Deployment.WindowsInstaller;

namespace LormeRex
{
    internal sealed class MsiConverter : AsyncProcess
    {
        /// <summary>
        /// Search patterns for both locating and converting; because of the loop order, every .msi
        /// in the tree is visited before any .exe.
        /// </summary>
        private readonly string[] _supportedExtensions = { "*.msi", "*.exe" };

        /// <summary>
        /// Signalled by the PromptResult setter; ThreadProc waits on it after raising PromptUser,
        /// so the worker thread stays blocked until the answer arrives.
        /// </summary>
        private readonly AutoResetEvent _resultEvent = new AutoResetEvent(false);
        private readonly object _resultLock = new object();
        /// <summary>
        /// Maps an installer path to the temp directory its extraction went to; ExtractPackage
        /// returns the cached entry on a repeat call, and CleanupTempDirectory deletes and clears
        /// every entry.
        /// </summary>
        private readonly Dictionary<string, string> _tempDirectoryDictionary = new Dictionary<string, string>();

        private DialogResult _promptResult;
        /// <summary>
        /// Directory table key to absolute path under the extraction root, rebuilt by ConvertToXml
        /// for each package and read by AddFiles.
        /// </summary>
        private Dictionary<string, string> _directoryMap;

        public event EventHandler<PromptUserEventArgs> PromptUser;

        /// <summary>
        /// Written from outside in answer to PromptUser; the getter is private, for ThreadProc
        /// only.
        /// </summary>
        public DialogResult PromptResult
        {
            private get
            {
                lock (_resultLock)
                {
                    return _promptResult;
                }
            }

            set
            {
                lock (_resultLock)
                {
                    _promptResult = value;
                }
                // Set after the lock is released, so the woken worker reads the value just stored.
                _resultEvent.Set();
            }
        }

        /// <summary>
        /// Folder searched recursively, including all subfolders, for installers.
        /// </summary>
        public string RootDirectory { private get; set; }

        /// <summary>
        /// True converts every installer under RootDirectory without prompting or any TargetPkg
        /// check, logging files that fail; false runs the interactive flow in ThreadProc.
        /// </summary>
        public bool AutoScan { private get; set; }

        /// <summary>
        /// Package code, product code and version that CheckMsiFileValid compares against; it must
        /// be set whenever AutoScan is false.
        /// </summary>
        public PackageIdentification TargetPkg { private get; set; }

        /// <summary>
        /// Gets or sets whether to skip automatic removal of the temp directory on multi-use conversion.
        /// </summary>
        public bool SkipCleanTemp { private get; set; }

        /// <summary>
        /// Gets or sets the folder where the xml files should be written to. 
        /// </summary>
        public string OutputFolder { private get; set; }

        /// <summary>
        /// Runs the whole conversion on the worker thread and always ends with IssueComplete,
        /// carrying either Convert_Completed or the message of the exception that stopped the run.
        /// </summary>
        protected override void ThreadProc()
        {
            try
            {
                SendStatus(RootDirectory);

                string singleFile = null;

                if (!AutoScan)
                {
                    // The first .msi, or else the first InstallShield setup, under RootDirectory
                    // that matches TargetPkg; none found ends the run with
                    // Convert_ProductNotFound.
                    singleFile = LocateInstaller(RootDirectory);
                    if (String.IsNullOrEmpty(singleFile))
                    {
                        throw new Exception(Resources.Convert_ProductNotFound);
                    }
                    // Reset clears a signal left from an earlier answer, so WaitOne waits for this
                    // prompt's reply. With no PromptUser handler attached nothing is shown, and
                    // the wait lasts until PromptResult is set some other way.
                    _resultEvent.Reset();
                    IssuePromptUser(Resources.Prompt_ConvertDirectory, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    _resultEvent.WaitOne();
                }
                // Yes converts every installer in the tree; any other answer converts only the
                // matching installer found above.
                if (AutoScan || PromptResult == DialogResult.Yes)
                {
                    ProcessDirectory(RootDirectory);
                }
                else
                {
                    // singleFile is still null only when AutoScan is true, and that case never
                    // reaches this branch.
                    ProcessFile(singleFile);
                }

                IssueComplete(Resources.Convert_Completed);
            }
            catch (Exception caught)
            {
                // Any exception ends the whole run; its message replaces Convert_Completed as the
                // completion text.
                Log.Error(caught, "Unable to extract info from installer");
                IssueComplete(caught.Message);
            }
            finally
            {
                // Runs on success and failure alike, so extraction directories are removed unless
                // SkipCleanTemp is set.
                CleanupTempDirectory();
            }
        }

        /// <summary>
        /// Raises PromptUser synchronously on the worker thread; the answer comes back through
        /// PromptResult, not through the event args.
        /// </summary>
        private void IssuePromptUser(string prompt, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            if (prompt == null) { throw new ArgumentNullException("prompt"); }
            if (PromptUser != null)
            {
                var e = new PromptUserEventArgs
                {
                    Prompt = prompt,
                    Buttons = buttons,
                    Icon = icon
                };
                PromptUser(this, e);
            }
        }

        /// <summary>
        /// Returns the first candidate that passes ValidateFile, or null when none does. Validating
        /// an .exe extracts it, so each InstallShield setup checked leaves a cached temp directory
        /// behind.
        /// </summary>
        private string LocateInstaller(string directory)
        {
            foreach (var ext in _supportedExtensions)
            {
                foreach (var filepath in Directory.EnumerateFiles(directory, ext, SearchOption.AllDirectories))
                {
                    // Checked before every candidate, so a long tree walk can be stopped between
                    // files.
                    IsStopRequested(Resources.Convert_Canceled);
                    var validFilepath = ValidateFile(filepath);
                    if (!String.IsNullOrEmpty(validFilepath))
                    {
                        return validFilepath;
                    }
                }
            }
            return null;
        }

        /// <summary>
        ///     Recursively process <c>*.msi</c> and <c>*.exe</c> files
        /// </summary>
        private void ProcessDirectory(string directory)
        {
            foreach (var ext in _supportedExtensions)
            {
                // Files matching the TargetPkg check are not required here; every .msi and .exe
                // found is handed to ProcessFile.
                foreach (var filepath in Directory.EnumerateFiles(directory, ext, SearchOption.AllDirectories))
                {
                    IsStopRequested(Resources.Convert_Canceled);
                    try
                    {
                        ProcessFile(filepath);
                    }
                    catch (Exception caught) when (caught is UnrecognizedFileTypeException || caught is PackageExtractionException)
                    {
                        // In AutoScan an unrecognized file or a failed extraction is logged and the
                        // scan goes on. In interactive mode it aborts the whole conversion.
                        if (AutoScan)
                        {
                            Log.Warning(caught, "Unable to process file");
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns filepath when the file is the installer described by TargetPkg, otherwise null.
        /// A missing extension, or one other than .msi or .exe, throws
        /// UnrecognizedFileTypeException.
        /// </summary>
        private string ValidateFile(string filepath)
        {
            if (filepath == null) { throw new ArgumentNullException("filepath"); }

            IsStopRequested(Resources.Convert_Canceled);

            var fileextension = Path.GetExtension(filepath);
            if (string.IsNullOrEmpty(fileextension))
            {
                throw new UnrecognizedFileTypeException(filepath, fileextension);
            }
            
            // Anchored at the end, so an ".msix" that a "*.msi" search also returns on Windows is
            // not read as an installer database.
            if (Regex.IsMatch(fileextension, @"\.msi$", RegexOptions.IgnoreCase))
            {
                SendStatus(filepath);
                if (CheckMsiFileValid(filepath))
                {
                    return filepath;
                }
            }
            else if (Regex.IsMatch(fileextension, @"\.exe", RegexOptions.IgnoreCase))
            {
                // Only InstallShield setups, recognized by OriginalFilename in the version
                // resource, are opened; any other .exe yields null.
                var versionInfo = FileVersionInfo.GetVersionInfo(filepath);
                if (!String.IsNullOrEmpty(versionInfo.OriginalFilename) &&
                    versionInfo.OriginalFilename.Equals("installshield setup.exe", StringComparison.OrdinalIgnoreCase))
                {
                    // Extracted here, the package is later reused from the cache when ProcessFile
                    // handles the same file.
                    var destDir = ExtractPackage(filepath);
                    var extractedMsi = FindExtractedMsi(destDir);
                    if (extractedMsi != null && CheckMsiFileValid(extractedMsi))
                    {
                        // The setup itself is returned, not the .msi inside it, so ProcessFile
                        // later goes down its .exe branch.
                        return filepath;
                    }
                }
            }
            else
            {
                throw new UnrecognizedFileTypeException(filepath, fileextension);
            }
            return null;
        }

        /// <summary>
        /// Produces the XML for one installer. An .msi marked RemoveOnly is skipped; otherwise a
        /// pre-generated XML beside it is copied or the package is converted. For an .exe, only
        /// InstallShield setups are converted, from the .msi they extract to; other executables are
        /// ignored without error.
        /// </summary>
        private void ProcessFile(string filepath)
        {
            if (filepath == null) { throw new ArgumentNullException("filepath"); }

            IsStopRequested(Resources.Convert_Canceled);

            var fileextension = Path.GetExtension(filepath);
            if (string.IsNullOrEmpty(fileextension))
            {
                throw new UnrecognizedFileTypeException(filepath, fileextension);
            }

            if (Regex.IsMatch(fileextension, @"\.msi$", RegexOptions.IgnoreCase))
            {
                SendStatus(filepath);

                // Takes the first .txt in the installer's folder, whatever its name; a folder with
                // no .txt file skips the check.
                var txtpath = Directory.EnumerateFiles(Path.GetDirectoryName(filepath) ?? string.Empty, "*.txt")
                    .FirstOrDefault();

                //If matching .txt file found, check to see if FileSettings MSIMode = RemoveOnly
                if (txtpath != null)
                {
                    var sb = new StringBuilder(100);
                    // Reads MSIMode from the [FileSettings] section of that text file as an INI
                    // file, into a 100-character buffer; a missing key gives the empty default and
                    // conversion goes ahead.
                    Kernel32.GetPrivateProfileString("FileSettings", "MSIMode", String.Empty, sb, sb.Capacity, txtpath);
                    if (sb.ToString().Equals("RemoveOnly", StringComparison.OrdinalIgnoreCase))
                    {
                        Log.Information(string.Format("Skipping {0} because it is 'RemoveOnly'", filepath));
                        return;
                    }
                }

                //As of v3.0, the msis installers sent to us from our partners are no long able to be analyzed
                //by LormeRex (too many security constraints put in place by partners which would require a
                //large amount of heuristical analysis to be included in the future version of LormeRex)
                //
                //To bridge this, our partners are generating the xml themselves and shipping them to us with
                //the msi installers. For the most part, the msis that we care about are the paid installers 
                //and have partner's key as their defining name (again for the most part).

                var previousXmlAutoHandled = false;
                // Looked for beside the .msi under the same packageCode_productCode_version.xml
                // name that ConvertToXml writes.
                var preGeneratedXml = GetPreGeneratedXmlIfExists(filepath);
                if ((preGeneratedXml != string.Empty))
                {
                    previousXmlAutoHandled = CopyPreGeneratedXmlFile(preGeneratedXml);
                }
                // The package is converted from its own tables when no pre-generated file exists
                // or copying it raised IOException.
                if (string.IsNullOrEmpty(preGeneratedXml) || !previousXmlAutoHandled)
                {
                    ConvertToXml(filepath);
                }
            }
            else if (Regex.IsMatch(fileextension, @"\.exe", RegexOptions.IgnoreCase))
            {
                var versionInfo = FileVersionInfo.GetVersionInfo(filepath);
                if (String.IsNullOrEmpty(versionInfo.OriginalFilename) ||
                    !versionInfo.OriginalFilename.Equals("installshield setup.exe", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // Reuses the extraction made during ValidateFile when the same setup was validated
                // first.
                var destDir = ExtractPackage(filepath);
                var extractedMsi = FindExtractedMsi(destDir);
                if (extractedMsi == null)
                {
                    // In AutoScan, ProcessDirectory logs this and moves to the next file; in
                    // interactive mode it ends the run.
                    throw new PackageExtractionException(filepath);
                }

                // Passing destDir makes ConvertToXml read the already extracted files instead of
                // extracting a second time.
                ConvertToXml(extractedMsi, destDir);
            }
            else
            {
                throw new UnrecognizedFileTypeException(filepath, fileextension);
            }
        }

        /// <summary>
        /// Extracts a package to the user's TEMP directory
        /// </summary>
        private string ExtractPackage(string filepath)
        {
            if (filepath == null) { throw new ArgumentNullException("filepath"); }

            // A second call for the same path returns the first extraction without running the
            // installer again, even if that first run failed.
            if (_tempDirectoryDictionary.ContainsKey(filepath))
            {
                return _tempDirectoryDictionary[filepath];
            }

            // GetTempFileName creates a uniquely named empty file; deleting it and dropping its
            // extension leaves a fresh directory name for the extraction, e.g.
            // ...\Temp\tmp1A2B.tmp becomes ...\Temp\tmp1A2B.
            var destDir = Path.GetTempFileName();
            File.Delete(destDir);
            destDir = Path.ChangeExtension(destDir, null);

            var shortTempPath = new StringBuilder(260);
            // Short 8.3 form of the temp folder, which replaces the long prefix in the TARGETDIR
            // value because that value is passed unquoted. A return of zero means failure and is
            // raised as a Win32Exception with the last error code.
            var result = Kernel32.GetShortPathName(Path.GetTempPath(), shortTempPath, shortTempPath.Capacity);
            if (result == 0)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            
            SendStatus(string.Format(Resources.Convert_Extracting, Path.GetFileName(filepath)));

            var extension = Path.GetExtension(filepath);
            if (String.IsNullOrEmpty(extension))
            {
                throw new UnrecognizedFileTypeException(filepath, extension);
            }

            string executable;

            var arguments = new StringBuilder();
            if (Regex.IsMatch(extension, @"\.msi", RegexOptions.IgnoreCase))
            {
                // An administrative install (/a) lays the package's files out under TARGETDIR
                // without installing the product; /qn suppresses all UI.
                executable = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "msiexec.exe");

                arguments.AppendFormat("/a {0} TARGETDIR={1} /qn", QuoteArgument(Path.GetFullPath(filepath)),
                    destDir.Replace(Path.GetTempPath(), shortTempPath.ToString()));
            }
            else if (Regex.IsMatch(extension, @"\.exe", RegexOptions.IgnoreCase))
            {
                executable = filepath;

                // For an InstallShield setup, /a and /s run it silently in admin mode, and each /v
                // passes the text after it to msiexec, here /qn and the TARGETDIR assignment.
                arguments.AppendFormat("/a /s /v/qn /v\"TARGETDIR={0}\"",
                    destDir.Replace(Path.GetTempPath(), shortTempPath.ToString()));
            }
            else
            {
                throw new UnrecognizedFileTypeException(filepath, extension);
            }

            Log.Debug(string.Format("{0} {1}", executable, arguments));

            using (var p = Process.Start(executable, arguments.ToString()))
            {
                if (p == null)
                {
                    throw new PackageExtractionException(filepath);
                }

                // Recorded before waiting, so the directory of a stopped or failed extraction is
                // still found by cleanup.
                _tempDirectoryDictionary.Add(filepath, destDir);

                while (!p.HasExited)
                {
                    // Polls for a stop request while the child runs; on stop it asks the child to
                    // close its main window and kills it when there is no window to close.
                    if (IsStopRequested(20))
                    {
                        if (p.CloseMainWindow() == false)
                        {
                            p.Kill();
                        }
                        break;
                    }
                }

                // Waits for exit even after a kill, because ExitCode cannot be read until the
                // process has ended.
                while (!p.HasExited)
                {
                    Thread.Sleep(20);
                }

                // A nonzero exit code is only logged; callers then rely on FindExtractedMsi to see
                // whether extraction produced anything.
                if (p.ExitCode != 0)
                {
                    Log.Error("ExitCode = {0}", p.ExitCode);
                }
            }
            // A stop requested during extraction is checked again here, after the child has ended.
            IsStopRequested(Resources.Convert_Canceled);
            return destDir;
        }

        /// <summary>
        /// The first .msi in an extraction directory, or null when a failed extraction left no
        /// directory or no .msi in it.
        /// </summary>
        private static string FindExtractedMsi(string destDir)
        {
            return Directory.Exists(destDir) ? Directory.EnumerateFiles(destDir, "*.msi").FirstOrDefault() : null;
        }

        /// <summary>
        /// Needs to check the MSI ID before we continue.
        /// </summary>
        private bool CheckMsiFileValid(string filepath)
        {
            if (filepath == null)
            {
                throw new ArgumentNullException("filepath");
            }
            if (!File.Exists(filepath))
            {
                throw new FileNotFoundException();
            }

            using (var database = new Database(filepath))
            {
                // An .msi's summary Revision Number holds its package code, so a non-GUID value
                // makes Guid.Parse throw. The package code is compared first, and a mismatch
                // returns false without reading the Property table.
                var msiPkgCode = Guid.Parse(database.SummaryInfo.RevisionNumber);
                if (!msiPkgCode.Equals(this.TargetPkg.PackageCode))
                {
                    return false;
                }

                var msiGuid = Guid.Parse(GetInstallerProperty(database, "ProductCode"));
                var msiVersion = Version.Parse(GetInstallerProperty(database, "ProductVersion"));

                // True only when package code, product code and version all match TargetPkg.
                return msiGuid.Equals(this.TargetPkg.ProductCode) && msiVersion.Equals(this.TargetPkg.Version);
            }
        }

        /// <summary>
        /// Returns the path of packageCode_productCode_version.xml in the .msi's own folder when
        /// that file exists, otherwise null.
        /// </summary>
        private string GetPreGeneratedXmlIfExists(string msiFilepath)
        {
            if (msiFilepath == null) { throw new ArgumentNullException("msiFilepath"); }

            using (var database = new Database(msiFilepath))
            {
                var packageCode = database.SummaryInfo.RevisionNumber;
                var productCode = GetInstallerProperty(database, "ProductCode");
                // Version normalizes the text, e.g. "1.02.003" becomes "1.2.3", so the name has
                // the same form as in ConvertToXml; an empty or malformed ProductVersion throws.
                var productVersion = new Version(GetInstallerProperty(database, "ProductVersion")).ToString();

                var msiDirectory = Path.GetDirectoryName(msiFilepath);
                if (msiDirectory == null) return null;

                var preGeneratedXmlPath =
                    Path.Combine(msiDirectory, string.Format("{0}_{1}_{2}.xml", packageCode, productCode, productVersion));

                if (File.Exists(preGeneratedXmlPath))
                    return preGeneratedXmlPath;
            }
            return null;
        }

        /// <summary>
        /// Copies the file under its own name into the output folder, overwriting an earlier copy.
        /// An IOException returns false so ProcessFile converts instead; other exceptions
        /// propagate.
        /// </summary>
        private bool CopyPreGeneratedXmlFile(string filepath)
        {
            try
            {
                //If the target output folder has been configured let's use that
                var filename = Path.GetFileName(filepath);
                if (filename != null)
                {
                    var target = Path.Combine(OutputFolder ?? Configuration.XmlFileFolder, filename);

                    File.Copy(filepath, target, true);
                }
            }
            catch (IOException)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes packageCode_productCode_version.xml for one .msi. With dirCabExtract empty, the
        /// .msi is first extracted by admin install and the copy in the extraction directory is
        /// read. Otherwise filepath is read as given, with file paths resolved under dirCabExtract.
        /// </summary>
        private void ConvertToXml(string filepath, string dirCabExtract = null)
        {
            if (filepath == null) { throw new ArgumentNullException("filepath"); }
            
            if (string.IsNullOrEmpty(dirCabExtract))
            {
                dirCabExtract = ExtractPackage(filepath);
                // When the admin install left no directory, the .msi is copied into a new one so a
                // database is still found; its files then resolve to paths that do not exist and
                // are left out of the XML.
                if (!Directory.Exists(dirCabExtract))
                {
                    Directory.CreateDirectory(dirCabExtract);
                    File.Copy(filepath, Path.Combine(dirCabExtract, Path.GetFileName(filepath)));
                }

                // From here on the .msi in the extraction directory is read instead of the
                // original.
                filepath = Directory.EnumerateFiles(dirCabExtract, "*.msi").FirstOrDefault();
            }

            SendStatus(string.Format(Resources.Convert_ScanningInstaller, Path.GetFileName(filepath)));

            using (var database = new Database(filepath))
            {
                var packageCode = database.SummaryInfo.RevisionNumber;
                var productCode = GetInstallerProperty(database, "ProductCode");
                var productVersion = new Version(GetInstallerProperty(database, "ProductVersion")).ToString();

                var xmlpath =
                    Path.Combine(OutputFolder ?? Configuration.XmlFileFolder,
                        string.Format("{0}_{1}_{2}.xml", packageCode, productCode, productVersion));

                // Existing output is kept and the package is not converted again.
                if (File.Exists(xmlpath))
                {
                    return;
                }

                var publisher = GetInstallerProperty(database, "Manufacturer");

                //Is the Manufacturer/Publisher a predefined publisher? 
                if (!Configuration.Instance.Publishers.Any(e =>
                    publisher.StartsWith(e, StringComparison.OrdinalIgnoreCase)))
                {
                    return;
                }

                // Built before any component is read, because AddFiles resolves every Directory_
                // value through this map.
                _directoryMap = GetDirectoryMap(database, dirCabExtract);

                // Resulting layout is Installer/Product with ProductGUID, ProductName and
                // ProductVersion, followed by Feature elements, each holding
                // Components/Component/Files/File.
                var doc = new XmlDocument();

                var decl = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
                doc.AppendChild(decl);

                var el = doc.CreateElement("Installer");
                doc.AppendChild(el);

                XmlNode product = el.AppendChild(doc.CreateElement("Product"));

                product.AppendChild(doc.CreateElement("ProductGUID")).InnerText = productCode;
                product.AppendChild(doc.CreateElement("ProductName")).InnerText =
                    GetInstallerProperty(database, "ProductName");
                product.AppendChild(doc.CreateElement("ProductVersion")).InnerText = productVersion;

                AddFeatures(doc, product, database);

                // The file is written only after every table has been walked, so an exception
                // during the walk leaves no partial XML at xmlpath.
                doc.Save(xmlpath);

                IsStopRequested(Resources.Convert_Canceled);
            }
        }

        /// <summary>
        /// Appends one Feature element per Feature table row, in view order, each with its
        /// FeatureName and components.
        /// </summary>
        private void AddFeatures(XmlDocument doc, XmlNode productNode, Database database)
        {
            if (doc == null) { throw new ArgumentNullException("doc"); }
            if (productNode == null) { throw new ArgumentNullException("productNode"); }
            if (database == null) { throw new ArgumentNullException("database"); }

            using (var view = database.OpenView("SELECT * FROM Feature"))
            {
                view.Execute();
                Record rec = view.Fetch();
                while (rec != null)
                {
                    IsStopRequested(Resources.Convert_Canceled);
                    var featureName = rec.GetString("Feature");

                    XmlNode feature = productNode.AppendChild(doc.CreateElement("Feature"));
                    feature.AppendChild(doc.CreateElement("FeatureName")).InnerText = featureName;
                    AddFeatureComponents(doc, feature, database, featureName);

                    // Each record is disposed before the next Fetch; a null Fetch marks the end of
                    // the table.
                    rec.Dispose();
                    rec = view.Fetch();
                }
            }
        }

        /// <summary>
        /// Adds a Components element, left empty when the feature has no rows, with one Component
        /// per FeatureComponents row of featureName.
        /// </summary>
        private void AddFeatureComponents(XmlDocument doc, XmlNode featureNode, Database database,
            string featureName)
        {
            if (doc == null) { throw new ArgumentNullException("doc"); }
            if (featureNode == null) { throw new ArgumentNullException("featureNode"); }
            if (database == null) { throw new ArgumentNullException("database"); }
            if (featureName == null) { throw new ArgumentNullException("featureName"); }

            XmlNode featureComponents = featureNode.AppendChild(doc.CreateElement("Components"));

            using (var view = database.OpenView("SELECT * FROM FeatureComponents WHERE Feature_=?"))
            {
                // The parameter record fills the ? in the query and can be disposed once Execute
                // has bound it.
                using (var parameters = new Record(featureName))
                {
                    view.Execute(parameters);
                }
                var rec = view.Fetch();
                while (rec != null)
                {
                    IsStopRequested(Resources.Convert_Canceled);
                    var componentId = rec.GetString("Component_");
                    AddComponentDetails(doc, featureComponents, database, componentId);
                    rec.Dispose();
                    rec = view.Fetch();
                }
            }
        }

        /// <summary>
        /// Looks up the single Component row for componentId and appends its GUID, directory key,
        /// condition, attributes and files. The row is expected to exist, since a FeatureComponents
        /// row refers to it.
        /// </summary>
        private void AddComponentDetails(XmlDocument doc, XmlNode componentsNode, Database database, string componentId)
        {
            if (doc == null) { throw new ArgumentNullException("doc"); }
            if (componentsNode == null) { throw new ArgumentNullException("componentsNode"); }
            if (database == null) { throw new ArgumentNullException("database"); }
            if (componentId == null) { throw new ArgumentNullException("componentId"); }

            var sql = "SELECT ComponentId, Directory_, Condition, Attributes FROM Component WHERE Component=?";

            using (var view = database.OpenView(sql))
            {
                using (var parameters = new Record(componentId))
                {
                    view.Execute(parameters);
                }
                using (var rec = view.Fetch())
                {
                    XmlNode component = componentsNode.AppendChild(doc.CreateElement("Component"));
                    // Directory_ is a Directory table key; it is written as is and passed to
                    // AddFiles for path resolution.
                    var location = rec.GetString("Directory_");
                    var condition = rec.GetString("Condition");

                    component.AppendChild(doc.CreateElement("CompGUID")).InnerText = rec.GetString("ComponentId");
                    component.AppendChild(doc.CreateElement("CompLocation")).InnerText = location;

                    if (!String.IsNullOrWhiteSpace(condition))
                    {
                        component.AppendChild(doc.CreateElement("Condition")).InnerText = condition;
                    }
                    else
                    {
                        // An empty Condition element is still written, so every Component carries
                        // the same set of children; FileVersion and FileHash below follow the same
                        // rule.
                        component.AppendChild(doc.CreateElement("Condition"));
                    }

                    // Attributes is the table's integer bit field, written as its text form.
                    component.AppendChild(doc.CreateElement("Attributes")).InnerText = rec.GetString("Attributes");

                    AddFiles(doc, component, database, componentId, location);
                }
            }
        }

        /// <summary>
        /// Appends a File element for each File row of componentId whose file exists in the
        /// extraction; rows whose file is missing on disk add nothing.
        /// </summary>
        private void AddFiles(XmlDocument doc, XmlNode componentNode, Database database, string componentId,
            string location)
        {
            if (doc == null) { throw new ArgumentNullException("doc"); }
            if (componentNode == null) { throw new ArgumentNullException("componentNode"); }
            if (database == null) { throw new ArgumentNullException("database"); }
            if (componentId == null) { throw new ArgumentNullException("componentId"); }
            if (location == null) { throw new ArgumentNullException("location"); }

            var files = componentNode.AppendChild(doc.CreateElement("Files"));

            var sql = "SELECT * FROM File WHERE Component_=?";

            using (var view = database.OpenView(sql))
            {
                using (var parameters = new Record(componentId))
                {
                    view.Execute(parameters);
                }
                var rec = view.Fetch();
                while (rec != null)
                {
                    IsStopRequested(Resources.Convert_Canceled);

                    var filename = rec.GetString("FileName");

                    // FileName holds "short|long" when both names exist, e.g. "READ~1.TXT|Read
                    // Me.txt". The long part, "Read Me.txt", names the file on disk, while the XML
                    // keeps the full stored value.
                    if (filename.Contains("|"))
                    {
                        // get the last name
                        filename = filename.Split(new[] { '|' })[1];
                    }

                    // location must be a key of _directoryMap, which GetDirectoryMap filled for
                    // this database.
                    var sourcePath = Path.Combine(_directoryMap[location], filename);

                    if (File.Exists(sourcePath))
                    {
                        XmlNode file = files.AppendChild(doc.CreateElement("File"));
                        file.AppendChild(doc.CreateElement("FileName")).InnerText = rec.GetString("FileName");

                        var msiVersionInfo = FileVersionInfo.GetVersionInfo(sourcePath);
                        if (!String.IsNullOrEmpty(msiVersionInfo.FileVersion))
                        {
                            file.AppendChild(doc.CreateElement("FileVersion")).InnerText = msiVersionInfo.FileVersion;
                        }
                        else
                        {
                            file.AppendChild(doc.CreateElement("FileVersion"));
                        }

                        // Size is taken from the extracted file, not the File table, and written
                        // as invariant digits.
                        file.AppendChild(doc.CreateElement("FileSize")).InnerText = new FileInfo(sourcePath).Length.ToString(CultureInfo.InvariantCulture);

                        // Versioned files are identified by FileVersion. Unversioned ones get
                        // their MsiFileHash row when the package has that table, joined as four
                        // signed integers such as "12:-34:56:78"; otherwise FileHash stays empty.
                        if (String.IsNullOrEmpty(msiVersionInfo.FileVersion) && database.Tables.Contains("MsiFileHash"))
                        {
                            // try the ice
                            sql = "SELECT HashPart1,HashPart2,HashPart3,HashPart4 FROM MsiFileHash WHERE File_=?";
                            using (var fhView = database.OpenView(sql))
                            {
                                using (var fhParameters = new Record(rec.GetString("File")))
                                {
                                    fhView.Execute(fhParameters);
                                }
                                using (var fhRec = fhView.Fetch())
                                {
                                    if (fhRec != null)
                                    {
                                        file.AppendChild(doc.CreateElement("FileHash")).InnerText = string.Format("{0}:{1}:{2}:{3}",
                                            fhRec.GetInteger(1), fhRec.GetInteger(2), fhRec.GetInteger(3),
                                            fhRec.GetInteger(4));
                                    }
                                    else
                                    {
                                        file.AppendChild(doc.CreateElement("FileHash"));
                                    }
                                }
                            }
                        }
                        else
                        {
                            file.AppendChild(doc.CreateElement("FileHash"));
                        }

                    }

                    rec.Dispose();
                    rec = view.Fetch();
                }
            }
        }

        /// <summary>
        /// Resolves each Directory table key it can reach to an absolute path. TARGETDIR is mapped
        /// to rootpath, and every other row's DefaultDir is appended to its parent's path.
        /// </summary>
        private Dictionary<string, string> GetDirectoryMap(Database database, string rootpath)
        {
            if (database == null) { throw new ArgumentNullException("database"); }
            if (rootpath == null) { throw new ArgumentNullException("rootpath"); }

            const string sql = "SELECT * FROM Directory";

            var directorymap = new Dictionary<string, string>
            {
                {"TARGETDIR", rootpath}
            };

            using (var view = database.OpenView(sql))
            {
                // Rows may come before their parents, so the table is rescanned while the last pass
                // left a parent unresolved and added at least one row.
                var again = true;
                var resolved = 0;
                // Example: a child row listed before its parent. Pass 1 starts with one entry,
                // skips the child and adds the parent (two entries). Pass 2 adds the child (three)
                // and finds nothing unresolved, so the loop ends; a pass that adds nothing also
                // ends it.
                while (again && resolved != directorymap.Count)
                {
                    resolved = directorymap.Count;
                    again = false;
                    view.Execute();
                    var rec = view.Fetch();
                    while (rec != null)
                    {
                        IsStopRequested(Resources.Convert_Canceled);
                        var directory = rec.GetString("Directory");
                        if (!directorymap.ContainsKey(directory))
                        {
                            var directoryParent = rec.GetString("Directory_Parent");
                            string parentLocation;
                            if (!directorymap.TryGetValue(directoryParent, out parentLocation))
                            {
                                // A parent that never resolves, or a root other than TARGETDIR,
                                // leaves the row out of the map.
                                again = true;
                            }
                            else
                            {
                                var defaultDir = rec.GetString("DefaultDir");
                                // DefaultDir may be "target:source" and each part "short|long".
                                // The source part is kept, then its long name: "PROG~1|Program
                                // Files:SRC~1|Source Dir" becomes "SRC~1|Source Dir" and then
                                // "Source Dir".
                                if (defaultDir.Contains(":"))
                                {
                                    defaultDir = defaultDir.Split(new[] { ':' })[1];
                                }
                                if (defaultDir.Contains("|"))
                                {
                                    defaultDir = defaultDir.Split(new[] { '|' })[1];
                                }

                                // A DefaultDir of "." combines to the parent's own path.
                                directorymap.Add(directory, Path.Combine(parentLocation, defaultDir));
                            }
                        }
                        rec.Dispose();
                        rec = view.Fetch();
                    }
                }
            }
            return directorymap;
        }

        /// <summary>
        /// Cleanup the temp directory we created during this session
        /// </summary>
        private void CleanupTempDirectory()
        {
            // Skipping also leaves the dictionary filled, so a later run on the same instance
            // reuses those extractions through ExtractPackage.
            if (SkipCleanTemp)
            {
                return;
            }

            var validDirectoryList = _tempDirectoryDictionary.Values.Where(Directory.Exists);

            foreach (var validDirectory in validDirectoryList)
            {
                var directory = new DirectoryInfo(validDirectory);
                // Read-only attributes are cleared first because a recursive Directory.Delete
                // fails on read-only files.
                foreach (var fsi in directory.EnumerateFileSystemInfos("*", SearchOption.AllDirectories)
                    .Where(fsi => (fsi.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly))
                {
                    fsi.Attributes &= ~FileAttributes.ReadOnly;
                }
                // Up to three attempts, 100 ms apart, for files still held open; if all three
                // fail, the directory stays on disk and no error is raised.
                for (var i = 0 ; i < 3 ; ++i)
                {
                    try
                    {
                        directory.Delete(true);
                        break;
                    }
                    catch (Exception caught) when (caught is UnauthorizedAccessException || caught is IOException)
                    {
                        Thread.Sleep(100);
                        Log.Debug("Retrying...");
                    }
                }
            } 
            // Cleared even for directories that could not be deleted, so they are no longer
            // tracked.
            _tempDirectoryDictionary.Clear();
        }

        /// <summary>
        ///     Quotes an argument properly.
        /// </summary>
        /// <remarks>
        ///     From
        ///     http://msdn.microsoft.com/en-us/library/system.environment.commandline.aspx
        /// </remarks>
        /// <param name="argument">
        ///     The argument to quote.
        /// </param>
        private static string QuoteArgument(string argument)
        {
            // Wraps the argument in double quotes when it contains a space or apostrophe and no
            // double quote, e.g. C:\My Files\a.msi becomes "C:\My Files\a.msi". Text that already
            // contains a double quote is returned unchanged.
            if (argument == null) { throw new ArgumentNullException("argument"); }

            if ((argument.Contains("\"") == false))
            {
                if (argument.Contains(" ") || argument.Contains("'"))
                {
                    return "\"" + argument + "\"";
                }
            }
            return argument;
        }

        private static string GetInstallerProperty(Database database, string property)
        {
            if (database == null) { throw new ArgumentNullException("database"); }
            if (property == null) { throw new ArgumentNullException("property"); }

            // The name is placed directly into the SQL text; every caller here passes a fixed
            // property name.
            var sql = string.Format("SELECT Value FROM Property WHERE Property='{0}'", property);
            using (var view = database.OpenView(sql))
            {
                view.Execute();
                using (var rec = view.Fetch())
                {
                    if (rec != null)
                    {
                        return rec.GetString("Value");
                    }
                }
            }
            // A property missing from the table yields an empty string rather than null.
            return string.Empty;
        }
    }
}
