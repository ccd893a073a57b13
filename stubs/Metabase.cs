// Stand-in for the IIS host: the metabase file that DirectoryEntry and ServiceController share (see README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace System.DirectoryServices
{
    /// <summary>
    /// The metabase files of this process: one in-memory copy per file, read on first use.
    /// </summary>
    internal static class Metabase
    {
        private static readonly Dictionary<string, XDocument> m_documents = new Dictionary<string, XDocument>();

        /// <summary>
        /// The file that IIS_METABASE names, else metabase.xml beside this assembly.
        /// </summary>
        public static string FileName
        {
            get
            {
                string fileName = Environment.GetEnvironmentVariable("IIS_METABASE");
                if (string.IsNullOrEmpty(fileName))
                {
                    fileName = Path.Combine(Path.GetDirectoryName(typeof(Metabase).Assembly.Location), "metabase.xml");
                }

                return Path.GetFullPath(fileName);
            }
        }

        public static XDocument Load(string fileName)
        {
            XDocument document;
            if (!m_documents.TryGetValue(fileName, out document))
            {
                document = XDocument.Load(fileName);
                m_documents[fileName] = document;
            }

            return document;
        }

        public static void Save(string fileName)
        {
            Load(fileName).Save(fileName);
        }

        /// <summary>
        /// Drops the in-memory copy, so that the next use reads the file again.
        /// </summary>
        public static void Forget(string fileName)
        {
            m_documents.Remove(fileName);
        }
    }
}
