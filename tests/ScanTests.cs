/*
 * Checks that MsiScanner lists the installed products from the products file, keeping only
 * approved publishers in file order. For each product it reports whether a description file exists
 * in Configuration.XmlFileFolder and whether that file is valid.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace LormeRex.Tests
{
    public class ScanTests
    {
        [Fact]
        public void ScanListsApprovedProductsWithTheStateOfTheirDescriptions()
        {
            using (var environment = new TestEnvironment())
            {
                // The second publisher differs only in case from the approved one and the fourth
                // is not approved; all four share one package code, so their description names
                // differ only in the product code.
                environment.WriteProducts(
                    Product("{A0000000-0000-0000-0000-000000000001}", "Present", "Contoso Ltd") +
                    Product("{A0000000-0000-0000-0000-000000000002}", "Unreadable", "contoso") +
                    Product("{A0000000-0000-0000-0000-000000000003}", "Missing", "Contoso Ltd") +
                    Product("{A0000000-0000-0000-0000-000000000004}", "Other", "Fabrikam"));
                File.WriteAllText(Path.Combine(Configuration.XmlFileFolder,
                    "{B0000000-0000-0000-0000-000000000000}_{A0000000-0000-0000-0000-000000000001}_1.0.0.xml"), "<Installer />");
                // An unclosed root element, so this description exists but is not well-formed XML.
                File.WriteAllText(Path.Combine(Configuration.XmlFileFolder,
                    "{B0000000-0000-0000-0000-000000000000}_{A0000000-0000-0000-0000-000000000002}_1.0.0.xml"), "<Installer>");

                var listed = new List<AddProductEventArgs>();
                var scanner = new MsiScanner();
                scanner.AddProduct += (s, e) => listed.Add(e);
                scanner.Start(false);

                // The unapproved product is left out, and the product with no description file is
                // neither present nor valid.
                Assert.Equal(new[] { "Present", "Unreadable", "Missing" }, listed.Select(e => e.ProductName));
                Assert.Equal(new[] { true, true, false }, listed.Select(e => e.SourcePresent));
                Assert.Equal(new[] { true, false, false }, listed.Select(e => e.SourceValid));
                // The version comes from the products file's Version attribute.
                Assert.Equal("1.0.0", listed[0].Version.ToString());
            }
        }

        private static string Product(string code, string name, string publisher)
        {
            return $"<Product Code=\"{code}\" PackageCode=\"{{B0000000-0000-0000-0000-000000000000}}\" Name=\"{name}\" " +
                   $"Version=\"1.0.0\" Publisher=\"{publisher}\" />";
        }
    }
}
