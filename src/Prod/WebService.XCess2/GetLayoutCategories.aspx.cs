/*
 * Returns the available layout categories as XML from DALLayout, always for "en" and optionally
 * filtered by the clientTypeID query value. A failure is logged as a warning with that raw value
 * and answered with the generic failure result.
 */
using System;
using System.Web;
using System.Diagnostics;

using LandaLin.Core;
using LandaLin.Core.Logger;
using LandaLin.Core.DataAccessServices;
using LandaLin.Core.Objects;

public partial class GetLayoutCategories : System.Web.UI.Page
{
    protected System.Web.UI.HtmlControls.HtmlForm form1;

    protected void Page_Load(object sender, EventArgs e)
    {
        string resultXML = null;
        string clientTypeID = Request.QueryString["clientTypeID"];

        DALLayout dalLayout = new DALLayout();

        try
        {
            if (string.IsNullOrEmpty(clientTypeID))
            {
                // Without a client type, -1 is passed to the data layer.
                resultXML = dalLayout.GetAvailableLayoutCategoriesXML("en", -1, true);
            }
            else
            {
                // int.Parse throws on non-numeric text, and the catch below turns that into the
                // generic failure response.
                resultXML = dalLayout.GetAvailableLayoutCategoriesXML("en", int.Parse(clientTypeID), true);
            }
        }
        catch (Exception ex)
        {
            resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.E_GENERIC_FAILURE);
            Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0",
                "Error getting layout categories for product type " + clientTypeID + ".", ex, EventLogEntryType.Warning);
        }

        Response.Clear();
        Response.ContentType = "text/xml";
        Response.Write(resultXML);
        Response.End();
    }
}
