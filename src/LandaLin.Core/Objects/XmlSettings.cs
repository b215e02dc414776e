/*
 * Stores one XML document per account and settings name. The base class fixes the account id and
 * name when it is built and holds the text in XmlString. LoadXML replaces that text with the
 * stored document, and SaveXML writes it back under the same pair. The subclasses only choose the
 * name, so each name keeps its own document.
 */
using System.Data;
using System.Data.SqlClient;
using LandaLin.Core.DataAccessServices;

namespace LandaLin.Core.Objects
{
    /// <summary>
    /// A settings document that an account keeps on the server, stored by name in AccountXmlSettings.
    /// An account that has saved none has the empty document &lt;{name}/&gt;.
    /// </summary>
    public abstract class XmlSettings : DALBaseDataAccessService
    {
        private readonly string accountID;
        private readonly string settingsName;

        protected XmlSettings(string accountID, string settingsName, string xml)
        {
            this.accountID = accountID;
            this.settingsName = settingsName;
            XmlString = xml;
        }

        public string XmlString { get; private set; }

        public bool LoadXML()
        {
            DataTable rows = Execute("GetAccountXmlSettings", new SqlParameter("@accountID", accountID), new SqlParameter("@settingsName", settingsName));
            // Only the first returned row is read. For example, CalendarDays with no stored row
            // gets "<CalendarDays/>".
            XmlString = rows.Rows.Count > 0 ? (string)rows.Rows[0]["xml"] : "<" + settingsName + "/>";
            return true;
        }

        /// <summary>
        /// Whatever XmlString holds is written, including text passed to the constructor that
        /// LoadXML never replaced.
        /// </summary>
        public bool SaveXML()
        {
            Execute("SaveAccountXmlSettings", new SqlParameter("@accountID", accountID),
                new SqlParameter("@settingsName", settingsName), new SqlParameter("@xml", XmlString));
            return true;
        }
    }

    public class CalendarDays : XmlSettings
    {
        /// <summary>
        /// With this overload, XmlString stays null until LoadXML runs.
        /// </summary>
        public CalendarDays(string accountID) : base(accountID, "CalendarDays", null) { }

        public CalendarDays(string accountID, string xml) : base(accountID, "CalendarDays", xml) { }
    }

    public class VellevanPreferences : XmlSettings
    {
        public VellevanPreferences(string accountID) : base(accountID, "VellevanPreferences", null) { }

        public VellevanPreferences(string accountID, string xml) : base(accountID, "VellevanPreferences", xml) { }
    }
}
