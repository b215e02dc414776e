using System;
using System.Collections.Generic;
using System.Xml;

namespace LandaLin.Core.Utility
{
    /// <summary>
    /// The server's settings, loaded from the Pilot file (config/Pilot.xml):
    /// &lt;appSettings&gt;&lt;add key="..." value="..."/&gt; entries read through Access,
    /// and &lt;connectionStrings&gt;&lt;add name="..." connectionString="..."/&gt; entries read through Lookup.
    /// %NAME% in a path or value is replaced by the environment variable NAME.
    /// </summary>
    public static class Pilot
    {
        private static readonly PilotSettings access = new PilotSettings();
        private static readonly Dictionary<string, string> connectionStrings = new Dictionary<string, string>();

        public static PilotSettings Access
        {
            get { return access; }
        }

        public static void Initialize(string pilotFilePath, string applicationName, bool flag)
        {
            var doc = new XmlDocument();
            doc.Load(Environment.ExpandEnvironmentVariables(pilotFilePath));
            foreach (XmlElement add in doc.SelectNodes("/pilot/appSettings/add"))
            {
                access.values[add.GetAttribute("key")] = Environment.ExpandEnvironmentVariables(add.GetAttribute("value"));
            }
            foreach (XmlElement add in doc.SelectNodes("/pilot/connectionStrings/add"))
            {
                connectionStrings[add.GetAttribute("name")] = Environment.ExpandEnvironmentVariables(add.GetAttribute("connectionString"));
            }
        }

        /// <summary>
        /// The connection string of the named database.
        /// </summary>
        public static string Lookup(string section, string name)
        {
            return connectionStrings[name];
        }

        public class PilotSettings
        {
            internal readonly Dictionary<string, string> values = new Dictionary<string, string>();
            private readonly HashSet<string> accessed = new HashSet<string>();

            /// <summary>
            /// The value of a key, or null where the Pilot file has none.
            /// </summary>
            public string this[string key]
            {
                get
                {
                    lock (accessed)
                    {
                        accessed.Add(key);
                    }
                    string value;
                    return values.TryGetValue(key, out value) ? value : null;
                }
            }

            /// <summary>
            /// The keys accessed so far, one a line.
            /// </summary>
            public override string ToString()
            {
                lock (accessed)
                {
                    return string.Join("\r\n", accessed);
                }
            }
        }
    }
}
