using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace LormeRex
{
    /// <summary>
    /// The program's folders, and the settings read from the settings file beside the executable:
    /// approved publishers, excluded components and what counts as user data.
    /// </summary>
    internal sealed class Configuration
    {
        private const string SettingsFileName = "LormeRex.settings.xml";

        private static readonly Lazy<Configuration> _instance = new Lazy<Configuration>(() =>
            new Configuration(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SettingsFileName)));

        private Configuration(string path)
        {
            var root = XDocument.Load(path).Root;
            Publishers = Values(root, "Publishers", "Publisher").ToList();
            Exclusions = new ComponentList
            {
                Components = Values(root, "Exclusions/Components", "Component").Select(Guid.Parse).ToList()
            };
            UserData = new UserDataList
            {
                Components = Values(root, "UserData/Components", "Component").Select(Guid.Parse).ToList(),
                Directories = Values(root, "UserData/Directories", "Directory")
                    .Select(e => new Regex(e, RegexOptions.IgnoreCase)).ToList(),
                Extensions = Values(root, "UserData/Extensions", "Extension").ToList()
            };
        }

        public static Configuration Instance
        {
            get { return _instance.Value; }
        }

        /// <summary>
        /// The program's folder under the user's local application data.
        /// </summary>
        public static string DataFolder
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "LormeRex");
            }
        }

        /// <summary>
        /// The folder of the XML descriptions, created when it is asked for.
        /// </summary>
        public static string XmlFileFolder
        {
            get { return Directory.CreateDirectory(Path.Combine(DataFolder, "Xml")).FullName; }
        }

        public IList<string> Publishers { get; }

        public ComponentList Exclusions { get; }

        public UserDataList UserData { get; }

        private static IEnumerable<string> Values(XElement root, string list, string item)
        {
            var element = list.Split('/').Aggregate(root, (parent, name) => parent?.Element(name));
            return element == null
                ? Enumerable.Empty<string>()
                : element.Elements(item).Select(e => e.Value.Trim()).Where(e => e.Length > 0);
        }

        /// <summary>
        /// Components named by GUID.
        /// </summary>
        internal class ComponentList
        {
            public IList<Guid> Components { get; set; }
        }

        /// <summary>
        /// What counts as user data: components, folders matching a pattern, and file extensions.
        /// </summary>
        internal sealed class UserDataList : ComponentList
        {
            public IList<Regex> Directories { get; set; }
            public IList<string> Extensions { get; set; }
        }
    }
}
