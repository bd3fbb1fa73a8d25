// Stand-in for the installed-products part of the Windows Installer API (Microsoft.Deployment.WindowsInstaller),
// with only the members that LormeRex calls. The installed products come from the XML file named by the
// environment variable WINDOWS_INSTALLER_PRODUCTS (none when it is unset), in this form:
//   <Products>
//     <Product Code="{GUID}" PackageCode="{GUID}" Name="..." Version="1.0.0" Publisher="...">
//       <Feature Name="..." State="Local" />
//       <Component Id="{GUID}" KeyPath="/path/of/key/file" />
//     </Product>
//   </Products>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace Microsoft.Deployment.WindowsInstaller
{
    /// <summary>
    /// The install state of a feature.
    /// </summary>
    public enum InstallState
    {
        Unknown = -1,
        Advertised = 1,
        Absent = 2,
        Local = 3,
        Source = 4
    }

    /// <summary>
    /// How ProvideComponent treats the component.
    /// </summary>
    public enum InstallMode
    {
        NoDetection = -2
    }

    /// <summary>
    /// A feature of an installed product.
    /// </summary>
    public class FeatureInstallation
    {
        internal FeatureInstallation(XElement feature)
        {
            FeatureName = (string)feature.Attribute("Name");
            State = (InstallState)Enum.Parse(typeof(InstallState), (string)feature.Attribute("State") ?? "Unknown", true);
        }

        public string FeatureName { get; }

        public InstallState State { get; }
    }

    /// <summary>
    /// A product as the products file lists it; one that is not listed has no properties and no features.
    /// </summary>
    public class ProductInstallation
    {
        private readonly XElement _product;

        public ProductInstallation(string productCode)
        {
            ProductCode = productCode;
            _product = Find(productCode);
        }

        private ProductInstallation(XElement product)
        {
            _product = product;
            ProductCode = (string)product.Attribute("Code");
        }

        public static IEnumerable<ProductInstallation> AllProducts
        {
            get { return Load().Select(e => new ProductInstallation(e)).ToList(); }
        }

        public string ProductCode { get; }

        public string ProductName => (string)_product?.Attribute("Name");

        public Version ProductVersion => _product == null ? null : Version.Parse((string)_product.Attribute("Version"));

        public string Publisher => (string)_product?.Attribute("Publisher");

        public string AdvertisedPackageCode => (string)_product?.Attribute("PackageCode");

        public IEnumerable<FeatureInstallation> Features
        {
            get { return (_product?.Elements("Feature") ?? Enumerable.Empty<XElement>()).Select(e => new FeatureInstallation(e)).ToList(); }
        }

        internal static XElement Find(string productCode)
        {
            return Load().FirstOrDefault(e => SameGuid((string)e.Attribute("Code"), productCode));
        }

        internal static bool SameGuid(string first, string second)
        {
            return Guid.TryParse(first, out var a) && Guid.TryParse(second, out var b) && a == b;
        }

        private static IEnumerable<XElement> Load()
        {
            var path = Environment.GetEnvironmentVariable("WINDOWS_INSTALLER_PRODUCTS");
            return string.IsNullOrEmpty(path) ? Enumerable.Empty<XElement>() : XDocument.Load(path).Root.Elements("Product");
        }
    }

    /// <summary>
    /// Calls on the installer itself.
    /// </summary>
    public static class Installer
    {
        /// <summary>
        /// The key path of a component of an installed product; an unknown product or component throws.
        /// </summary>
        public static string ProvideComponent(string product, string feature, string component, InstallMode installMode)
        {
            var installed = ProductInstallation.Find(product) ?? throw new InstallerException("Unknown product " + product);
            var found = installed.Elements("Component").FirstOrDefault(e => ProductInstallation.SameGuid((string)e.Attribute("Id"), component));
            if (found == null) throw new InstallerException("Unknown component " + component);
            return (string)found.Attribute("KeyPath");
        }

        /// <summary>
        /// The Windows Installer file hash: the MD5 of the file as four little-endian 32-bit integers.
        /// </summary>
        public static void GetFileHash(string path, int[] hash)
        {
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(path))
            {
                var digest = md5.ComputeHash(stream);
                for (var i = 0; i < 4; i++) hash[i] = BitConverter.ToInt32(digest, i * 4);
            }
        }
    }
}
