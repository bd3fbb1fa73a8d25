/*
 * Checks installed Windows Installer products against expected data stored in one XML file per
 * entry in ProductList. For each product it raises AddProduct, then walks locally installed
 * features, their components and files, and raises AddFile with expected size, version and a hash
 * result for each file. Components excluded by the shared configuration are skipped, and files are
 * flagged as user data by component, directory or extension. A stop request throws out of the
 * loops and ends the run with the cancel message, while other errors skip only the current
 * product.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.Deployment.WindowsInstaller;
using Serilog;

namespace LormeRex
{
    internal class MsiVerifier : AsyncProcess
    {
        /// <summary>
        /// Shared configuration holding the component exclusions and the user-data rules by
        /// component, directory pattern and extension.
        /// </summary>
        private readonly Configuration m_Configuration = Configuration.Instance;

        public MsiVerifier()
        {
            ProductList = new List<AddProductEventArgs>();
        }

        /// <summary>
        /// Filled by the caller before Start; ThreadProc walks it once per run, in order.
        /// </summary>
        public IList<AddProductEventArgs> ProductList { get; }

        public event EventHandler<AddProductEventArgs> AddProduct;
        public event EventHandler<AddFileEventArgs> AddFile;

        protected override void ThreadProc()
        {
            try
            {
                // One document is reused for every product; each Load replaces its previous
                // contents.
                var reportDocument = new XmlDocument();

                foreach (var addProductEventArgs in ProductList)
                {
                    // Throws when a stop is pending; the product catch below rethrows it, so the
                    // outer catch reports the cancel message.
                    IsStopRequested(Properties.Resources.Verify_Cancelled);

                    try
                    {
                        // Without source data no XML is loaded: the product is still listed, with
                        // one placeholder entry for the missing qualification information.
                        if (!addProductEventArgs.SourcePresent)
                        {
                            SendStatus(addProductEventArgs.ProductName);
                            AddProduct?.Invoke(this, new AddProductEventArgs
                            {
                                ProductName = addProductEventArgs.ProductName,
                                Version = addProductEventArgs.Version
                            });
                            AddFile?.Invoke(this, new AddFileEventArgs
                            {
                                FilePath = Properties.Resources.Product_MissingQualification_Info
                            });
                            continue;
                        }

                        // The name and version reported below are read from the XML rather than
                        // taken from the list entry.
                        reportDocument.Load(Path.Combine(Configuration.XmlFileFolder, addProductEventArgs.XmlFileName));
                        var productGuid = reportDocument.SelectSingleNode("//Installer/Product/ProductGUID").InnerText;
                        var productName = reportDocument.SelectSingleNode("//Installer/Product/ProductName").InnerText;
                        var version =
                            Version.Parse(reportDocument.SelectSingleNode("//Installer/Product/ProductVersion")
                                .InnerText);
                        // Opens the installed product by its product code; its feature list
                        // decides below whether the product can be checked.
                        var productInstallation = new ProductInstallation(productGuid);

                        SendStatus(productName);

                        AddProduct?.Invoke(this, new AddProductEventArgs
                        {
                            ProductName = productName,
                            Version = version
                        });

                        // A product with no features on this machine gets one entry saying it
                        // cannot be qualified, and no file checks.
                        if (!productInstallation.Features.Any())
                        {
                            AddFile?.Invoke(this, new AddFileEventArgs
                            {
                                FilePath = Properties.Resources.Product_Not_Qualifiable
                            });
                            continue;
                        }

                        foreach (XmlNode feature in reportDocument.SelectNodes("//Installer/Product/Feature"))
                        {
                            IsStopRequested(Properties.Resources.Verify_Cancelled);

                            var featureName = feature.SelectSingleNode("FeatureName").InnerText;
                            // Only features installed locally are checked; a feature name absent
                            // from the installation makes First throw, which sends this product to
                            // the catch below.
                            if (productInstallation.Features
                                    .First(f => f.FeatureName == featureName).State !=
                                InstallState.Local) continue;
                            foreach (XmlNode component in feature.SelectNodes("Components/Component"))
                            {
                                var componentGuid = new Guid(component.SelectSingleNode("CompGUID").InnerText);
                                IsStopRequested(Properties.Resources.Verify_Cancelled);
                                // Excluded components produce no entries at all.
                                if (m_Configuration.Exclusions.Components.Contains(componentGuid)) continue;
                                var userData = m_Configuration.UserData.Components.Contains(componentGuid);
                                string componentFileName = null;
                                // Asks Windows Installer for the component's key path; a failure
                                // is logged with the component's condition and leaves the name
                                // null, which leads to the else branch.
                                try
                                {
                                    componentFileName = Installer.ProvideComponent(productGuid, featureName,
                                        componentGuid.ToString("B"), InstallMode.NoDetection);
                                }
                                catch (Exception ex)
                                {
                                    Log.Warning(ex,
                                        "Failed trying to get component {0:B} in feature {1} for {2} ({3}): condition = {4}",
                                        componentGuid, featureName, productName, productGuid,
                                        component.SelectSingleNode("Condition").InnerText);
                                }

                                if (!string.IsNullOrEmpty(componentFileName))
                                {
                                    string componentPath;
                                    // Registry key paths and side-by-side store paths are skipped
                                    // without any entry; otherwise the key path's directory is
                                    // used as the folder for every file in the component.
                                    if (!IsRegistryKeyPath(componentFileName) &&
                                        !componentFileName.Contains(@"\WinSxS\"))
                                    {
                                        componentPath = Path.GetDirectoryName(componentFileName) ?? string.Empty;
                                        // A component counts as user data if it is listed by GUID
                                        // or if its folder matches any configured directory
                                        // pattern.
                                        userData = userData || m_Configuration.UserData.Directories.Any(e =>
                                                       e.IsMatch(componentPath));

                                        foreach (XmlNode file in component.SelectNodes("Files/File"))
                                        {
                                            IsStopRequested(Properties.Resources.Verify_Cancelled);

                                            // Turns any "&amp;" still left in the text into "&".
                                            var fileName = file.SelectSingleNode("FileName").InnerText.Replace("&amp;",
                                                "&");
                                            // File names in the short|long form keep the long
                                            // part: "ABCDEF~1.TXT|LongName.txt" becomes
                                            // "LongName.txt".
                                            if (fileName.Contains('|'))
                                            {
                                                fileName = fileName.Split('|')[1];
                                            }

                                            // Extension matching ignores case, so ".INI" matches a
                                            // configured ".ini"; size and version are passed only
                                            // as expected values.
                                            var addFileEventArgs = new AddFileEventArgs
                                            {
                                                FilePath = Path.Combine(componentPath, fileName),
                                                UserData = (userData || m_Configuration.UserData.Extensions.Contains(
                                                                Path.GetExtension(fileName),
                                                                StringComparer.OrdinalIgnoreCase)),
                                                SizeExpected =
                                                    Convert.ToInt64(file.SelectSingleNode("FileSize").InnerText),
                                                VersionExpected =
                                                    file.SelectSingleNode("FileVersion").InnerText.Trim()
                                            };
                                            if (addFileEventArgs.Exists)
                                            {
                                                var expectedHash =
                                                    file.SelectSingleNode("FileHash").InnerText.Trim();
                                                // GetFileHash fills four integers, which are joined
                                                // with colons: 1, 2, 3, 4 gives "1:2:3:4", the form
                                                // compared with the XML hash.
                                                var imageHash = new int[4];
                                                Installer.GetFileHash(addFileEventArgs.FilePath, imageHash);
                                                var actualHash =
                                                    $"{imageHash[0]}:{imageHash[1]}:{imageHash[2]}:{imageHash[3]}";
                                                // An empty expected hash counts as valid; HashValid
                                                // keeps its default for files that do not exist.
                                                addFileEventArgs.HashValid = string.IsNullOrEmpty(expectedHash) ||
                                                    expectedHash ==
                                                    actualHash;
                                            }

                                            AddFile?.Invoke(this, addFileEventArgs);
                                        }
                                    }
                                }
                                else
                                {
                                    // A component with no key path and no condition is reported as
                                    // invalid.
                                    if (string.IsNullOrEmpty(component.SelectSingleNode("Condition").InnerText))
                                    {
                                        AddFile?.Invoke(this,
                                            new AddFileEventArgs {FilePath = Properties.Resources.Item_Invalid});
                                    }
                                    // Else MSI determined that the component should not be installed on this system.
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // After a stop request the exception goes on to the outer catch; any other
                        // error is logged and only this product is skipped.
                        if (IsStopRequested(0))
                        {
                            throw;
                        }

                        Log.Error(ex, "Error verifying installer");
                    }
                }

                IssueComplete(Properties.Resources.Verify_Completed);
            }
            catch (Exception ex)
            {
                // Also ends a cancelled run, with the thrown message as the final status.
                IssueComplete(ex.Message);
            }
        }

        /// <summary>
        /// Only the first two characters are tested: "02:\Software" parses as a number and counts
        /// as a registry path, while "C:\Program Files" does not.
        /// </summary>
        private static bool IsRegistryKeyPath(string componentFileName)
        {
            return int.TryParse(componentFileName.Substring(0, 2), out var _);
        }
    }
}
