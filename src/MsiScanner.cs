/*
 * Lists installed Windows Installer products from the configured publishers and reports whether a
 * usable XML description exists for each. ThreadProc enumerates ProductInstallation.AllProducts,
 * filters them by publisher prefix, and builds the same packageCode_productCode_version.xml name
 * the converter writes. It looks for that file in Configuration.XmlFileFolder and raises
 * AddProduct once per product kept. IssueComplete receives null on success or the exception
 * message on failure.
 */
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.IO;
using System.Linq;
using System.Xml;
using LormeRex.Properties;

namespace LormeRex
{
    internal sealed class MsiScanner : AsyncProcess
    {
        public event EventHandler<AddProductEventArgs> AddProduct;

        private readonly Configuration m_Configuration = Configuration.Instance;

        protected override void ThreadProc()
        {
            try
            {
                foreach (var product in ProductInstallation.AllProducts)
                {
                    IsStopRequested(Resources.Scan_Canceled);

                    //First do a quick check on the authoring information of the MSI
                    if (String.IsNullOrEmpty(product.Publisher) ||
                        !m_Configuration.Publishers.Any(e => product.Publisher.StartsWith(e, StringComparison.OrdinalIgnoreCase))) {
                        continue;
                    }

                    //If the product published passed our quick check we continue down the checking path
                    var productVersion = product.ProductVersion;
                    // ProductVersion is a Version, so its normalized text matches the names
                    // ConvertToXml writes.
                    var filename = String.Format("{0}_{1}_{2}.xml", product.AdvertisedPackageCode, product.ProductCode,
                            productVersion);
                    var xmlPath = Path.Combine(Configuration.XmlFileFolder, filename);

                    var hasSource = File.Exists(xmlPath);
                    var sourceValid = false;
                    if (hasSource)
                    {
                        try
                        {
                            var doc = new XmlDocument();
                            doc.Load(xmlPath);
                            // Only XML that parses and has a root element counts as valid; a parse
                            // failure is logged, and the product is still reported with
                            // SourceValid false.
                            sourceValid = doc.DocumentElement != null;
                        }
                        catch (Exception caught)
                        {
                            Serilog.Log.Error(caught, "Failed trying to read information from {0}", xmlPath);
                        }
                    }
                    AddProduct?.Invoke(this, new AddProductEventArgs
                    {
                        PackageCode = product.AdvertisedPackageCode,
                        ProductCode = product.ProductCode,
                        ProductName = product.ProductName,
                        Version = productVersion,
                        SourcePresent = hasSource,
                        SourceValid = sourceValid,
                        XmlFileName = filename
                    });
                }
                // A null completion text means the scan finished; any exception ends it early with
                // its message.
                IssueComplete(null);
            }
            catch (Exception caught)
            {
                IssueComplete(caught.Message);
            }
        }
    }
}
