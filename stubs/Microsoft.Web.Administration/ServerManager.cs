// Stand-in for IIS's configuration API (Microsoft.Web.Administration), which no registry serves:
// only what CacheRightServerService calls. It reads, as XML, the file IIS keeps its sites in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public class ServerManager
    {
        public Configuration GetApplicationHostConfiguration()
        {
            string path = Environment.ExpandEnvironmentVariables(@"%windir%\system32\inetsrv\config\applicationHost.config");
            using (Stream stream = File.OpenRead(path))
            {
                return new Configuration(XDocument.Load(stream).Root);
            }
        }
    }

    public class Configuration
    {
        readonly XElement root;

        internal Configuration(XElement root)
        {
            this.root = root;
        }

        /// <summary>sectionPath names the elements below configuration, such as "system.applicationHost/sites".</summary>
        public ConfigurationSection GetSection(string sectionPath)
        {
            XElement element = root;
            foreach (string name in sectionPath.Split('/'))
            {
                element = element.Element(name);
                if (element == null)
                    throw new ArgumentException("No section " + sectionPath);
            }
            return new ConfigurationSection(element);
        }
    }

    public class ConfigurationElement
    {
        // The item tag of each collection that IIS's schema defines for the site list; the other
        // children (siteDefaults, bindings, virtualDirectoryDefaults, ...) are not items.
        static readonly Dictionary<string, string> itemTags = new Dictionary<string, string>
        {
            { "sites", "site" }, { "site", "application" }, { "application", "virtualDirectory" }
        };

        internal readonly XElement element;

        internal ConfigurationElement(XElement element)
        {
            this.element = element;
        }

        public string ElementTagName
        {
            get { return element.Name.LocalName; }
        }

        public ConfigurationAttributeCollection Attributes
        {
            get { return new ConfigurationAttributeCollection(element); }
        }

        /// <summary>The attribute's text, or null when the element does not have it.</summary>
        public object GetAttributeValue(string attributeName)
        {
            // Unlike Microsoft.Web.Administration, which returns schema-typed values and fills in
            // schema defaults, this stub returns only the attribute's raw text. A site's id
            // therefore comes back as a string, and an attribute missing from the file gives null.
            return Attributes[attributeName].Value;
        }

        public ConfigurationElementCollection GetCollection()
        {
            string itemTag;
            IEnumerable<XElement> items = element.Elements();
            if (itemTags.TryGetValue(ElementTagName, out itemTag))
                items = items.Where(e => e.Name.LocalName == itemTag);
            return new ConfigurationElementCollection(element, items);
        }
    }

    public class ConfigurationSection : ConfigurationElement
    {
        internal ConfigurationSection(XElement element) : base(element)
        {
        }
    }

    public class ConfigurationElementCollection : ConfigurationElement, IEnumerable<ConfigurationElement>
    {
        readonly List<ConfigurationElement> items;

        internal ConfigurationElementCollection(XElement element, IEnumerable<XElement> items) : base(element)
        {
            this.items = items.Select(e => new ConfigurationElement(e)).ToList();
        }

        public IEnumerator<ConfigurationElement> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class ConfigurationAttributeCollection
    {
        readonly XElement element;

        internal ConfigurationAttributeCollection(XElement element)
        {
            this.element = element;
        }

        public ConfigurationAttribute this[string attributeName]
        {
            get { return new ConfigurationAttribute((string)element.Attribute(attributeName)); }
        }
    }

    public class ConfigurationAttribute
    {
        internal ConfigurationAttribute(object value)
        {
            Value = value;
        }

        public object Value { get; private set; }
    }
}
