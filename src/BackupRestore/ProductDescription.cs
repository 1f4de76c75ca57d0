/*
 * Holds a product's name, description, dependency list and components, and maps them to and from
 * XML with XmlSerializer. Components live in a dictionary keyed by component name. The serializer
 * reads and writes them through the ComponentDescriptions array property, while lookups by name go
 * through GetComponentDescription.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace Obrefen.CalveLor.BackupRestore
{
    /// <summary>
    /// Provide XML serialization and mapping to the higher level configuration description
    /// </summary>
    [Serializable]
    public class ProductDescription : IProductDescription
    {
        /// <summary>
        /// Keyed by ComponentDescription.Name, so at most one component is kept per name.
        /// </summary>
        protected Dictionary<string, ComponentDescription> components;

        public ProductDescription()
        {
            RawDependencies = "";
            components = new Dictionary<string, ComponentDescription>();
        }

        public ProductDescription(string name, string description, string dependencies)
            : this()
        {
            Name = name;
            Description = description;
            RawDependencies = dependencies;
        }

        public ProductDescription(string name, string description, string dependencies, 
            params ComponentDescription[] cds)
            : this(name, description, dependencies)
        {
            foreach (ComponentDescription cd in cds)
            {
                // Indexer assignment lets a later component with the same name replace an earlier
                // one.
                components[cd.Name] = cd;
            }
        }

        public void Save(string path)
        {
            // The file at path is created, or overwritten if it exists, with the serialized
            // product.
            using (StreamWriter sw = new StreamWriter(path))
            {
                XmlSerializer xs = new XmlSerializer(typeof(ProductDescription));
                xs.Serialize(sw, this);
            }
        }

        [XmlArrayItem("component")]
        [XmlArray("components")]
        public ComponentDescription[] ComponentDescriptions
        {
            get
            {
                return components.Values.ToArray();
            }
            set
            {
                // The setter adds to the entries already present rather than replacing them. Add
                // throws ArgumentException on a duplicate name, including one already in the
                // dictionary.
                foreach (var cd in value)
                {
                    components.Add(cd.Name, cd);
                }
            }
        }

        [XmlElement("dependencies")]
        public string RawDependencies { get; set; }

        [XmlElement("name")]
        public string Name { get; set; }

        [XmlElement("description")]
        public string Description { get; set; }

        [XmlIgnore]
        public IEnumerator<string> Dependencies
        {
            get
            {
                if (!string.IsNullOrEmpty(RawDependencies))
                {
                    // Splitting on both comma and space and dropping empty pieces turns a, b,,c
                    // into a, b and c.
                    foreach (var dep in RawDependencies.Split(", ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
                    {
                        yield return dep;
                    }
                }
            }
        }

        public IComponentDescription GetComponentDescription(string componentName)
        {
            // An unknown name throws KeyNotFoundException rather than returning null.
            return components[componentName];
        }

    }

}
