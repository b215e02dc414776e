/*
 * Returns the holiday list for an optional comma-terminated list of group codes and an optional
 * language as XML. Page_Load validates the groups, runs the LandaLin.GetHolidays stored procedure
 * between DBConn and DBDConn, and nests each returned row as a holiday under its group element. It
 * then writes either that XML or a result-code XML. The conn, comm and holidayXml fields are
 * shared with the helpers, so DBConn must run before comm is used, and CreateElement builds nodes
 * only for holidayXml.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

using LandaLin.Core.Logger;
using LandaLin.Core.DataAccessServices;
using System.Diagnostics;
using System.Xml.Serialization;
using LandaLin.Core.Utility;
using System.Web.Configuration;
using LandaLin.Core;



/// <summary>
/// Handles the retrieval of holiday data.
/// </summary>
public partial class Holiday :
    System.Web.UI.Page
{
    /// <summary>
    /// Holds the string (xml) that is sent back to the client requestor
    /// </summary>
    protected string returnXML = null;

    /// <summary>
    /// Opened by DBConn and cleared by DBDConn, so they hold a value only while one query runs.
    /// </summary>
    protected SqlConnection conn = null;
    protected SqlCommand comm = null;

    /// <summary>
    /// CreateElement creates its nodes in this document, and Page_Load appends the single holidays
    /// root to it.
    /// </summary>
    protected XmlDocument holidayXml = new XmlDocument();

    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    /// <param name="sender">nothing special</param>
    /// <param name="e">nothing special</param>
    protected void Page_Load(Object sender, EventArgs e)
    {
        // Missing parameters become empty strings, so the length checks below treat absent and
        // empty alike.
        string groups = this.Request["groups"] ?? "";
        string language = this.Request["language"] ?? "";

        try
        {
            // Each code is 2 to 4 uppercase letters followed by a comma, and the list must end
            // with a comma: "US,CA," matches, while "US,CA" and "us," do not.
            Regex expr = new Regex(@"^([A-Z]{2,4},)+$");
            // An empty list skips the pattern and is sent without a group filter; anything over
            // 128 characters is rejected before matching.
            if (groups.Length > 128 || (groups.Length > 0 && !expr.IsMatch(groups)))
            {
                // Set before throwing so the catch below keeps this specific code instead of
                // replacing it with the generic error.
                returnXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.kHolidayIDsInvalidFormat);

                throw new Exception("Invalid 'groups' list.");
            }

            DataSet ds = new DataSet();

            try
            {
                // Prepares comm as a stored-procedure command on an open connection; the finally
                // block closes it even if Fill throws.
                DBConn();
                comm.CommandText = "LandaLin.GetHolidays";

                // Parameters are added only when supplied, so the procedure is called without
                // @groups or @language when they are empty.
                if (groups.Length > 0)
                {
                    comm.Parameters.AddWithValue("@groups", groups);
                }

                if (language.Length > 0)
                {
                    comm.Parameters.AddWithValue("@language", language);
                }

                SqlDataAdapter adapter = new SqlDataAdapter(comm);
                adapter.Fill(ds);
            }
            finally
            {
                DBDConn();
            }

            // The first result set holds one row per holiday; if the procedure returns no result
            // set, this indexing throws and the generic error is sent.
            DataTable results = ds.Tables[0];

            // An empty result is treated as an error, so the client receives the generic error XML
            // rather than an empty holidays element.
            if (results.Rows.Count == 0)
            {
                throw new Exception("No holidays returned.");
            }

            XmlNode xNodeBase = holidayXml.CreateNode(XmlNodeType.Element, "holidays", holidayXml.NamespaceURI);
            holidayXml.AppendChild(xNodeBase);

            var holidayGroups = new ArrayList();
            var holidayIDs = new ArrayList();

            foreach (DataRow row in results.Rows)
            {
                // Rows need not be sorted by group: a group element is created the first time its
                // key is seen, and later rows find it again by XPath below.
                string groupPK = (string)row["holidayGroupPK"];

                if (!holidayGroups.Contains(groupPK))
                {
                    holidayGroups.Add(groupPK);
                    XmlNode groupNode = holidayXml.CreateNode(XmlNodeType.Element, "group", holidayXml.NamespaceURI);

                    groupNode.AppendChild(
                        CreateElement("id", groupPK)
                    );

                    xNodeBase.AppendChild(groupNode);
                }

                XmlNode nodeHoliday = holidayXml.CreateNode(XmlNodeType.Element, "holiday", holidayXml.NamespaceURI);

                nodeHoliday.AppendChild(
                    CreateElement("englishName", (string)row["enResourceValue"])
                );

                nodeHoliday.AppendChild(
                    CreateElement("name", (string)row["resourceValue"])
                );

                // bool.ToString writes this as True or False.
                nodeHoliday.AppendChild(
                    CreateElement("isCalculated", ((bool)row["isCalculated"]).ToString())
                );

                // Only fixed-date holidays carry month, day and duration; calculated ones send
                // just their names and the flag.
                if (!(bool)row["isCalculated"])
                {
                    nodeHoliday.AppendChild(
                        CreateElement("month", row["month"].ToString())
                    );

                    nodeHoliday.AppendChild(
                        CreateElement("day", row["day"].ToString())
                    );

                    nodeHoliday.AppendChild(
                        CreateElement("duration", row["duration"].ToString())
                    );
                }

                // Finds the group element whose id child equals this row's key, for example
                // group[id='AB'], and nests the holiday under it.
                xNodeBase.SelectSingleNode("group[id='" + groupPK + "']").AppendChild(nodeHoliday);
            }

            returnXML = holidayXml.OuterXml;
        }
        catch (Exception ex)
        {
            // Keeps a result code set earlier, such as the invalid-format one, and otherwise uses
            // the generic error; the requested groups are logged with the exception.
            returnXML = returnXML ?? ReturnCodesHelper.BuildResultXML(ReturnCodes.kGenericError);
            Logger.SystemEventLog.WriteException(Settings.ServerProductVersion, "Error getting holidays for groups " + groups + ".", ex);
        }
        finally
        {
            // Runs after success or failure, so the client gets an XML body either way.
            Response.Clear();
            Response.ContentType = "text/xml";
            Response.Write(returnXML);
            Response.End();
        }
    }

    /// <summary>
    /// The element is owned by holidayXml so it can be appended into that document; with no
    /// innerText it is an empty element.
    /// </summary>
    protected XmlNode CreateElement(string name, string innerText = "")
    {
        XmlNode node = holidayXml.CreateNode(XmlNodeType.Element, name, holidayXml.NamespaceURI);
        node.InnerText = innerText;
        return node;
    }

    protected void DBConn()
    {
        try
        {
            // The connection string comes from Pilot.Lookup; if opening fails, the error is logged
            // and rethrown, so Page_Load's catch sends the generic error.
            conn = new SqlConnection(Pilot.Lookup("", "LandaLin"));
            conn.Open();

            comm = new SqlCommand();
            // The procedure gets 60 seconds; CommandType.StoredProcedure makes CommandText a
            // procedure name.
            comm.CommandTimeout = 60;
            comm.Connection = conn;
            comm.CommandType = CommandType.StoredProcedure;

        }
        catch (Exception ex)
        {
            Logger.SystemEventLog.WriteException(Settings.ServerProductVersion,
                "Could not initialize database connection.", ex, EventLogEntryType.Error);
            throw;
        }
    }

    protected void DBDConn()
    {
        // Both fields are nulled after closing, so a second call does nothing.
        if (conn != null)
        {
            conn.Close();

            comm = null;
            conn = null;
        }
    }
}
