/*
 * Holds the tool's XML configuration: a description, a framework version attribute and product
 * descriptions keyed by product name. The static ReadConfiguration overloads deserialize it with
 * XmlSerializer from a file path or reader, and Save serializes it back. Products can also be
 * passed to the constructors. All lookups go through the name-keyed dictionary, which the
 * ProductDescriptions array property both fills and reads.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Obrefen.CalveLor.BackupRestore
{
    [XmlRoot("ffbackupConfig")]
    public class ToolConfiguration : IToolConfiguration
    {
        private const string CurrentVersion = "1.0";

        /// <summary>
        /// XmlSerializer also runs this before reading. So Version stays "1.0" when the
        /// frameworkVersion attribute is absent, and the dictionary exists before
        /// ProductDescriptions is set.
        /// </summary>
        public ToolConfiguration()
        {
            products = new Dictionary<string, ProductDescription>();
            Version = CurrentVersion;
        }

        public ToolConfiguration(string description) : this()
        {
            Description = description;
        }

        public ToolConfiguration(string description, params IProductDescription[] productDescriptors)
                : this(description)
        {
            foreach (IProductDescription productDescription in productDescriptors)
            {
                // Uses the indexer, so a later descriptor with the same Name replaces an earlier
                // one.
                products[productDescription.Name] = productDescription as ProductDescription;
            }
        }

        public static IToolConfiguration ReadConfiguration(string xml)
        {
            // The string is opened as a file path, and the reader is disposed once deserialization
            // returns.
            using (StreamReader sr = new StreamReader(xml))
            {
                return ReadConfiguration(sr);
            }
        }

        public static IToolConfiguration ReadConfiguration(StreamReader sr)
        {
            XmlSerializer xs = new XmlSerializer(typeof(ToolConfiguration));
            // Malformed XML or a root element other than ffbackupConfig makes Deserialize throw
            // InvalidOperationException.
            return xs.Deserialize(sr) as IToolConfiguration;
        }

        public static IToolConfiguration ReadConfiguration(TextReader tr)
        {
            XmlSerializer xs = new XmlSerializer(typeof(ToolConfiguration));
            return xs.Deserialize(tr) as IToolConfiguration;
        }

        public void Save(string path)
        {
            // StreamWriter creates or overwrites the file, and disposing it flushes the serialized
            // XML.
            using (StreamWriter sw = new StreamWriter(path))
            {
                Save(sw);
            }
        }

        public void Save(StreamWriter sw)
        {
            XmlSerializer xs = new XmlSerializer(typeof(ToolConfiguration));
            xs.Serialize(sw, this);
        }

        [XmlElement("description")]
        public string Description { get; set; }

        [XmlAttribute("frameworkVersion")]
        public string Version { get; set; }

        [XmlArray("products")]
        [XmlArrayItem("product")]
        public ProductDescription[] ProductDescriptions
        {
            // Returns a new array of the dictionary's values, so changing that array leaves the
            // configuration unchanged.
            get { return products.Values.ToArray(); }
            set
            {
                // Dictionary.Add throws when two products share a Name, so a file with duplicate
                // product names fails to load.
                foreach (ProductDescription product in value)
                    products.Add(product.Name, product);
            }
        }

        public IEnumerable<string> ProductNames
        {
            get
            {
                // Yields lazily from the live key collection; changing products while a caller is
                // still enumerating throws InvalidOperationException.
                foreach (string productName in products.Keys)
                    yield return productName;
            }
        }

        public IProductDescription GetProductDescription(string productName)
        {
            // Names match case-sensitively, and an unknown name throws KeyNotFoundException rather
            // than returning null.
            return products[productName];
        }

        public IList<IBackupRestoreCommand> GetCommands(string productName, params string[] args)
        {
            return null;
        }

        protected Dictionary<string, ProductDescription> products;
    }
}
