// Stand-in for the IIS host: its metabase behind the System.DirectoryServices calls that IISExecutive makes (see README).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.Linq;

namespace System.DirectoryServices
{
    /// <summary>
    /// A metabase key at IIS://{host}/{key}/{key}..., read from the metabase file when a member is used.
    /// </summary>
    public class DirectoryEntry
    {
        private string m_path;
        private string m_fileName;

        public DirectoryEntry(string path)
        {
            this.m_path = path;
            this.m_fileName = Metabase.FileName;
        }

        #region Properties

        public string Path
        {
            get
            {
                return this.m_path;
            }
        }

        public string Name
        {
            get
            {
                return (string)this.Key.Attribute("name");
            }
        }

        public string SchemaClassName
        {
            get
            {
                return (string)this.Key.Attribute("class");
            }
        }

        public DirectoryEntries Children
        {
            get
            {
                return new DirectoryEntries(this);
            }
        }

        public PropertyCollection Properties
        {
            get
            {
                return new PropertyCollection(this.Key);
            }
        }

        /// <summary>
        /// The key that Path names; a COMException when the metabase has none.
        /// </summary>
        internal XElement Key
        {
            get
            {
                XElement key = null;
                if (this.m_path.StartsWith("IIS://", StringComparison.OrdinalIgnoreCase))
                {
                    key = Metabase.Load(this.m_fileName).Root;
                    foreach (string name in this.m_path.Substring(6).Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        key = key == null ? null : DirectoryEntry.Child(key, name);
                    }
                }

                if (key == null)
                {
                    throw new COMException("The metabase has no key at " + this.m_path);
                }

                return key;
            }
        }

        #endregion

        #region Public Methods

        public static bool Exists(string path)
        {
            try
            {
                return new DirectoryEntry(path).Key != null;
            }
            catch (COMException)
            {
                return false;
            }
        }

        public void CommitChanges()
        {
            Metabase.Save(this.m_fileName);
        }

        public void RefreshCache()
        {
            Metabase.Forget(this.m_fileName);
        }

        public void Close()
        {
            //nothing is held between calls
        }

        /// <summary>
        /// AppCreate(inProcess) makes the key an application; Delete(className, name) removes a child key.
        /// </summary>
        public object Invoke(string methodName, params object[] args)
        {
            XElement key = this.Key;
            XElement child = methodName == "Delete" ? DirectoryEntry.Child(key, (string)args[1]) : null;
            if (methodName == "AppCreate")
            {
                string keyPath = string.Join("/", key.AncestorsAndSelf("key").Reverse().Skip(1).Select(k => (string)k.Attribute("name")).ToArray());
                this.Properties["AppRoot"].Value = "/LM/" + keyPath;
            }
            else if (child != null)
            {
                child.Remove();
            }
            else
            {
                throw new COMException(string.Format("{0} failed on {1}", methodName, this.m_path));
            }

            return null;
        }

        #endregion

        internal static XElement Child(XElement key, string name)
        {
            return key.Elements("key").FirstOrDefault(k => string.Equals((string)k.Attribute("name"), name, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// The child keys of a metabase key, read when they are added or enumerated.
    /// </summary>
    public class DirectoryEntries : IEnumerable
    {
        private DirectoryEntry m_entry;

        internal DirectoryEntries(DirectoryEntry entry)
        {
            this.m_entry = entry;
        }

        /// <summary>
        /// Adds a key of the class; a name with "/" in it adds the key at that nested path.
        /// </summary>
        public DirectoryEntry Add(string name, string schemaClassName)
        {
            XElement key = this.m_entry.Key;
            foreach (string keyName in name.Split('/'))
            {
                XElement child = DirectoryEntry.Child(key, keyName);
                if (child == null)
                {
                    child = new XElement("key", new XAttribute("name", keyName), new XAttribute("class", ""));
                    key.Add(child);
                }

                key = child;
            }

            key.SetAttributeValue("class", schemaClassName);
            return new DirectoryEntry(this.m_entry.Path + "/" + name);
        }

        public IEnumerator GetEnumerator()
        {
            return this.m_entry.Key.Elements("key").Select(k => new DirectoryEntry(this.m_entry.Path + "/" + (string)k.Attribute("name"))).ToList().GetEnumerator();
        }
    }

    /// <summary>
    /// The properties of a metabase key.
    /// </summary>
    public class PropertyCollection
    {
        private XElement m_key;

        internal PropertyCollection(XElement key)
        {
            this.m_key = key;
        }

        public PropertyValueCollection this[string propertyName]
        {
            get
            {
                return new PropertyValueCollection(this.m_key, propertyName);
            }
        }
    }

    /// <summary>
    /// The values of one property: the key's own, or where it has none, those of its nearest ancestor that has;
    /// Path, the key's folder on disk, is never inherited. What is written is stored on the key itself.
    /// </summary>
    public class PropertyValueCollection
    {
        private XElement m_key;
        private string m_propertyName;

        internal PropertyValueCollection(XElement key, string propertyName)
        {
            this.m_key = key;
            this.m_propertyName = propertyName;
        }

        #region Properties

        /// <summary>
        /// null for no value, the value for one, an object[] for several; setting it replaces them all.
        /// </summary>
        public object Value
        {
            get
            {
                List<object> values = this.Values;
                if (values.Count == 0)
                {
                    return null;
                }

                return values.Count == 1 ? values[0] : values.ToArray();
            }

            set
            {
                List<object> values = new List<object>();
                if (value is Array)
                {
                    values.AddRange(((Array)value).Cast<object>());
                }
                else if (value != null)
                {
                    values.Add(value);
                }

                this.Write(values);
            }
        }

        public int Count
        {
            get
            {
                return this.Values.Count;
            }
        }

        /// <summary>
        /// Setting the index Count appends a value.
        /// </summary>
        public object this[int index]
        {
            get
            {
                return this.Values[index];
            }

            set
            {
                List<object> values = this.Values;
                if (index == values.Count)
                {
                    values.Add(value);
                }
                else
                {
                    values[index] = value;
                }

                this.Write(values);
            }
        }

        private List<object> Values
        {
            get
            {
                foreach (XElement key in this.m_key.AncestorsAndSelf("key").Take(string.Equals(this.m_propertyName, "Path", StringComparison.OrdinalIgnoreCase) ? 1 : int.MaxValue))
                {
                    XElement property = this.Find(key);
                    if (property != null)
                    {
                        return property.Elements().Select(v => v.Name == "int" ? XmlConvert.ToInt32(v.Value) : v.Name == "bool" ? XmlConvert.ToBoolean(v.Value) : (object)v.Value).ToList();
                    }
                }

                return new List<object>();
            }
        }

        #endregion

        public void Insert(int index, object value)
        {
            List<object> values = this.Values;
            values.Insert(index, value);
            this.Write(values);
        }

        private XElement Find(XElement key)
        {
            return key.Elements("property").FirstOrDefault(p => string.Equals((string)p.Attribute("name"), this.m_propertyName, StringComparison.OrdinalIgnoreCase));
        }

        private void Write(List<object> values)
        {
            XElement property = this.Find(this.m_key);
            if (property != null)
            {
                property.Remove();
            }

            if (values.Count > 0)
            {
                this.m_key.Add(new XElement("property", new XAttribute("name", this.m_propertyName),
                    values.Select(v => new XElement(v is int ? "int" : v is bool ? "bool" : "string", v))));
            }
        }
    }
}
