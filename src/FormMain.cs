/*
 * Drives the main window: a scan fills the product list, Verify runs rows through the verifier and
 * turns their reports into one HTML page, and Convert runs the selected row's installer through a
 * converter. Every run goes through Run, which keeps it in _process and disables the commands
 * until its Complete handler calls ProcessEnded. Worker events reach the controls through
 * OnWindowThread, except the verifier's report feeding. Each row keeps its AddProductEventArgs in
 * Tag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Forms;
using LormeRex.Properties;
using Microsoft.Win32;
using Serilog;

namespace LormeRex
{
    /// <summary>
    /// Lists the installed products of approved publishers, and runs the scan, verification and
    /// conversion on worker threads; their events reach the controls through BeginInvoke.
    /// </summary>
    internal partial class FormMain : Form
    {
        /// <summary>
        /// Filled by StartVerify, one entry per product in the order the verifier raises
        /// AddProduct.
        /// </summary>
        private readonly List<ISoftwareProductReport> _reports = new List<ISoftwareProductReport>();
        /// <summary>
        /// The running process, or null once its Complete handler has called ProcessEnded; Cancel
        /// and closing stop it through this field.
        /// </summary>
        private AsyncProcess _process;

        public FormMain()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Scans on load, verifies every listed product, writes the report page to the data folder and
        /// closes, asking nothing.
        /// </summary>
        public bool AutoGenerateReport { get; set; }

        /// <summary>
        /// The last report page that the window built.
        /// </summary>
        public string ReportHtml { get; private set; }

        /// <summary>
        /// The converter for one product's installer under a folder, as the convert command runs it.
        /// </summary>
        public static MsiConverter CreateConverter(AddProductEventArgs product, string folder)
        {
            if (product == null) { throw new ArgumentNullException("product"); }

            // Guid.Parse throws on a code that is not a GUID, so a malformed row fails here before
            // any conversion starts.
            return new MsiConverter
            {
                RootDirectory = folder,
                TargetPkg = new PackageIdentification
                {
                    PackageCode = Guid.Parse(product.PackageCode),
                    ProductCode = Guid.Parse(product.ProductCode),
                    Version = product.Version
                }
            };
        }

        /// <summary>
        /// One HTML page of the products' results.
        /// </summary>
        public static string BuildReport(IList<ISoftwareProductReport> reports)
        {
            if (reports == null) { throw new ArgumentNullException("reports"); }

            var page = new StringBuilder();
            page.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\" /><title>")
                .Append(WebUtility.HtmlEncode(Application.ProductName))
                .Append("</title><style>").Append(Resources.CommonStyles).Append("</style></head><body>");
            // The header format receives the machine name, the Windows product name and the local
            // time as arguments 0 to 2.
            page.AppendFormat(Resources.ProductHeader, WebUtility.HtmlEncode(Environment.MachineName),
                WebUtility.HtmlEncode(OperatingSystemName()), DateTime.Now);
            // All is true on an empty list, so verifying no products still gets the all-match
            // text.
            if (reports.All(e => e.AllFilesMatch))
            {
                page.Append(Resources.AllProductsMatch);
            }

            foreach (var report in reports)
            {
                var version = report.Version ?? new Version();
                var displayVersion = string.Format(
                    version.Revision > 0 ? Resources.DisplayVersion_HotFix : Resources.DisplayVersion_NoHotFix,
                    version.Major, version.Minor, Math.Max(version.Build, 0), version.Revision);
                page.AppendFormat(Resources.ProductEntry, WebUtility.HtmlEncode(report.ProductName), displayVersion,
                    report.MatchType);
                // A product with no difference lines gets the all-files-match text instead of an
                // empty section.
                page.Append(report.Html.Length > 0 ? report.Html.ToString() : Resources.AllFilesMatch);
            }

            // A footnote is added only when some report refers to it; the reference is
            // HTML-encoded before the search because AddLine encodes the detail text it writes.
            foreach (var note in new[] { SoftwareProductReport.UserDataNote, SoftwareProductReport.SystemDirectoryNote })
            {
                var seeNote = WebUtility.HtmlEncode(SoftwareProductReport.SeeNote(note));
                if (reports.Any(e => e.Html.ToString().Contains(seeNote)))
                {
                    page.AppendFormat(Resources.Footnote, note,
                        note == SoftwareProductReport.UserDataNote ? Resources.Note_UserData : Resources.Note_SystemDirectory);
                }
            }

            page.Append(Resources.ButtonTemplate).Append("</body></html>");
            return page.ToString();
        }

        /// <summary>
        /// Windows' product name from the registry, else OS_Unknown.
        /// </summary>
        private static string OperatingSystemName()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                // A missing key or a non-string value both fall back to OS_Unknown.
                return key?.GetValue("ProductName") as string ?? Resources.OS_Unknown;
            }
        }

        private void FormMain_Load(object sender, EventArgs e)
        {
            StartScan();
        }

        private void FormMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            // A process still running is stopped when the window closes.
            _process?.Stop();
        }

        private void toolStripButtonScan_Click(object sender, EventArgs e)
        {
            StartScan();
        }

        private void toolStripButtonVerify_Click(object sender, EventArgs e)
        {
            // Only checked rows are verified; their Tag holds the product record that
            // AddProductRow stored.
            StartVerify(listViewProducts.CheckedItems.Cast<ListViewItem>().Select(i => (AddProductEventArgs)i.Tag));
        }

        private void toolStripButtonConvert_Click(object sender, EventArgs e)
        {
            // Convert works on the selected row, not the checked ones, and does nothing when no
            // row is selected or the folder dialog is cancelled.
            var row = listViewProducts.SelectedItems.Cast<ListViewItem>().FirstOrDefault();
            if (row == null) return;
            using (var dialog = new FolderBrowserDialog())
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                var converter = CreateConverter((AddProductEventArgs)row.Tag, dialog.SelectedPath);
                // The answer is set on the window thread after the message box returns.
                converter.PromptUser += (s, args) => OnWindowThread(() =>
                    converter.PromptResult = MessageBox.Show(this, args.Prompt, Text, args.Buttons, args.Icon));
                // A fresh scan rebuilds the list after the conversion ends.
                converter.Complete += (s, args) => OnWindowThread(() =>
                {
                    ProcessEnded();
                    StartScan();
                });
                Run(converter, Resources.Convert_WorkingMessage);
            }
        }

        private void toolStripButtonClearCache_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show(this, Resources.Prompt_ClearCache, Text, MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Deletes each XML description in the cache folder, then rescans so the list is
            // rebuilt.
            foreach (var file in Directory.EnumerateFiles(Configuration.XmlFileFolder, "*.xml"))
            {
                File.Delete(file);
            }

            StartScan();
        }

        private void toolStripButtonCancel_Click(object sender, EventArgs e)
        {
            _process?.Stop();
        }

        private void toolStripButtonAbout_Click(object sender, EventArgs e)
        {
            using (var about = new FormAbout())
            {
                about.ShowDialog(this);
            }
        }

        private void StartScan()
        {
            // Rows of the earlier list are cleared before the new scan adds its own.
            listViewProducts.Items.Clear();
            var scanner = new MsiScanner();
            scanner.AddProduct += (s, e) => OnWindowThread(() => AddProductRow(e));
            scanner.Complete += (s, e) => OnWindowThread(() =>
            {
                ProcessEnded();
                // An empty status replaces the working message unless the scan found no product.
                SetStatus(listViewProducts.Items.Count == 0 ? Resources.Product_NoneFound : string.Empty);

                if (AutoGenerateReport)
                {
                    // In automatic mode every listed row is verified, checked or not, which leads
                    // on to writing the report and closing.
                    StartVerify(listViewProducts.Items.Cast<ListViewItem>().Select(i => (AddProductEventArgs)i.Tag));
                }
            });
            Run(scanner, Resources.Scan_WorkingMessage);
        }

        private void AddProductRow(AddProductEventArgs product)
        {
            // No source info when the description is absent; otherwise present or invalid by
            // SourceValid.
            var status = !product.SourcePresent ? Resources.Product_NoSourceInfo
                : product.SourceValid ? Resources.Product_Present : Resources.Product_InvalidSourceInfo;
            var row = new ListViewItem(new[] { product.ProductName, product.Version?.ToString(), status })
            {
                Tag = product
            };
            listViewProducts.Items.Add(row);
        }

        private void StartVerify(IEnumerable<AddProductEventArgs> products)
        {
            var verifier = new MsiVerifier();
            foreach (var product in products)
            {
                verifier.ProductList.Add(product);
            }

            // The reports are fed on the worker thread and read only once it completes.
            _reports.Clear();
            // Each AddProduct opens a new report and AddFile lines go to the most recent one, so a
            // product's files must follow its AddProduct.
            verifier.AddProduct += (s, e) => _reports.Add(new SoftwareProductReport(e.ProductName, e.Version));
            verifier.AddFile += (s, e) => ((SoftwareProductReport)_reports.Last()).AddFile(e);
            verifier.Complete += (s, e) => OnWindowThread(() =>
            {
                ProcessEnded();
                // Kept in ReportHtml as well as shown, so automatic mode writes the same text to
                // Report.html in the data folder before closing.
                ReportHtml = BuildReport(_reports);
                webBrowserReport.DocumentText = ReportHtml;
                if (AutoGenerateReport)
                {
                    File.WriteAllText(Path.Combine(Configuration.DataFolder, "Report.html"), ReportHtml);
                    Close();
                }
            });
            Run(verifier, Resources.Verify_WorkingMessage);
        }

        private void Run(AsyncProcess process, string workingMessage)
        {
            // Set before Start so Cancel and closing can reach the process as soon as it runs.
            _process = process;
            process.UpdateStatus += (s, e) => OnWindowThread(() => SetStatus(e.Message));
            // Commands stay disabled, and Cancel enabled, until ProcessEnded runs in the Complete
            // handler.
            EnableCommands(false);
            SetStatus(workingMessage);
            process.Start(true);
        }

        private void ProcessEnded()
        {
            // Clearing the field makes a later Cancel or close a no-op.
            _process = null;
            EnableCommands(true);
        }

        private void EnableCommands(bool enabled)
        {
            toolStripButtonScan.Enabled = enabled;
            toolStripButtonVerify.Enabled = enabled;
            toolStripButtonConvert.Enabled = enabled;
            toolStripButtonClearCache.Enabled = enabled;
            toolStripButtonCancel.Enabled = !enabled;
        }

        private void SetStatus(string message)
        {
            Log.Information("{Status}", message);
            toolStripStatusLabel.Text = message;
        }

        /// <summary>
        /// Runs an action on the window's thread; events that arrive after the window closed are dropped.
        /// </summary>
        private void OnWindowThread(Action action)
        {
            // BeginInvoke needs a live handle; the check skips events after disposal or before the
            // handle exists, and the catch covers the handle going away before the call.
            if (IsDisposed || !IsHandleCreated) return;
            try
            {
                BeginInvoke(action);
            }
            catch (InvalidOperationException)
            {
            }
        }
    }
}
