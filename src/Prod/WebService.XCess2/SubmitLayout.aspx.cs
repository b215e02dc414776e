/*
 * Stores a new page layout sent by an admin account. The uploaded file holds a page XML whose
 * graphic items (wells) and captions become a LayoutsTypeLayout, which is then written through
 * stored procedures. Page_Load checks the inputs and the Admin flag, then calls AddNewLayout, one
 * AddLayoutWell per well, one AddLayoutCaption per caption and, for books, AddLayoutToCategory per
 * category. DBConn opens a single connection and transaction on first use and gives each call a
 * fresh command. All rows are committed together at the end, and the finally block closes the
 * connection and writes resultXML.
 */
using System;
using System.Web;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Xml;
using System.IO;
using LandaLin.Core;
using LandaLin.Core.Logger;
using LandaLin.Core.Utility;
using LandaLin.Core.Schemas.Layouts;
using LandaLin.Core.DataAccessServices;

public partial class SubmitLayout : System.Web.UI.Page
{
    protected System.Web.UI.HtmlControls.HtmlForm form1;

    /// <summary>
    /// Set from clientTypeID: 101 marks a book and 102 a card; other ids set neither flag but are
    /// still accepted.
    /// </summary>
    protected bool isBook = false;
    protected bool isCard = false;

    protected AccountToken accountToken = null;
    /// <summary>
    /// conn and trans live for the whole request once DBConn first runs; comm is recreated for each
    /// stored procedure call.
    /// </summary>
    protected SqlConnection conn = null;
    protected SqlCommand comm = null;
    protected SqlTransaction trans = null;
    /// <summary>
    /// Set before each deliberate throw so the catch keeps that specific code instead of the
    /// generic one.
    /// </summary>
    protected string resultXML = null;

    protected void Page_Load(object sender, EventArgs e)
    {
        string tokenStr = Request["token"];
        string layoutCategories = Request["layoutCategories"];

        int clientTypeID = -1;

        // TryParse leaves 0 on failure, so this resets the value to -1, which the bad-post check
        // below looks for.
        if (!int.TryParse(Request["clientTypeID"], out clientTypeID)) clientTypeID = -1;

        try
        {
            // The layout XML comes from the first uploaded file; with no file, Files[0] throws and
            // the request fails with the generic code.
            StreamReader inputStream = new StreamReader(Request.Files[0].InputStream);
            string postData = inputStream.ReadToEnd();

            DALLayout dalLayout = new DALLayout();

            // Rejects a missing token, client type or file content. Books (101) must also name at
            // least one layout category.
            if (string.IsNullOrEmpty(tokenStr) || (clientTypeID == -1) || string.IsNullOrEmpty(postData) || (clientTypeID == 101 && string.IsNullOrEmpty(layoutCategories)))
            {
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.E_CP_BAD_POST);
                // The throw moves control to the catch, which logs it and keeps the bad-post
                // result set just above.
                throw new Exception("Bad post format.");
            }

            // is this a Book or a Card?
            if (clientTypeID == 101)
            {
                isBook = true;
            }
            else if (clientTypeID == 102)
            {
                isCard = true;
            }

            // The token is decrypted only after the cheap input checks have passed.
            accountToken = LandaLin.Core.Objects.Account.GetDecryptedToken(tokenStr);

            if (accountToken.token.accountID == null)
            {
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.BadAccountToken);
                throw new Exception("Bad account token.");
            }

            // specialOps is read as a flags value; without the Admin bit the request is refused,
            // whatever other bits are set.
            SpecialOpsFlags specialOps = (SpecialOpsFlags)(accountToken.token.specialOps);
            if (specialOps.HasFlag(SpecialOpsFlags.Admin) == false)
            {
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.AccountLacksRequiredPermission);
                throw new Exception("Account lacks required permission.");
            }

            XmlDocument xmlPostData = new XmlDocument();
            // Malformed XML throws here and is answered with the generic failure.
            xmlPostData.LoadXml(postData);

            LayoutsTypeLayout layoutToSave = new LayoutsTypeLayout();

            // A missing /page/pageType makes SelectSingleNode return null, and the InnerText
            // access throws, failing the request.
            layoutToSave.applyTo = xmlPostData.SelectSingleNode(@"/page/pageType").InnerText;

            // Get graphic items
            XmlNodeList graphicItems = xmlPostData.SelectNodes(@"/page/graphicItems/graphicItem");
            LayoutsTypeLayoutGraphicItem[] graphicItemsToAdd = new LayoutsTypeLayoutGraphicItem[graphicItems.Count];
            // Wells are numbered from 1: the first graphicItem gets pageIndex 1, the third gets 3.
            for(int gititer = 0; gititer < graphicItems.Count; gititer++)
            {
                XmlNode graphicItem = graphicItems[gititer];

                LayoutsTypeLayoutGraphicItem graphicItemToAdd = new LayoutsTypeLayoutGraphicItem();

                graphicItemToAdd.pageIndex = gititer + 1;
                // descendant:: takes the first matching element anywhere under the item.
                // float.Parse uses the server culture and throws on a missing or non-numeric
                // value.
                graphicItemToAdd.positionX = float.Parse(graphicItem.SelectSingleNode(@"descendant::positionX").InnerText);
                graphicItemToAdd.positionY = float.Parse(graphicItem.SelectSingleNode(@"descendant::positionY").InnerText);
                graphicItemToAdd.width = float.Parse(graphicItem.SelectSingleNode(@"descendant::width").InnerText);
                graphicItemToAdd.height = float.Parse(graphicItem.SelectSingleNode(@"descendant::height").InnerText);
                graphicItemToAdd.rotation = float.Parse(graphicItem.SelectSingleNode(@"descendant::rotation").InnerText);
                // Both flags default to 0 and become 1 only when a filter named Border or
                // DropShadow is present; other filter names are ignored.
                graphicItemToAdd.whiteBorder = 0;
                graphicItemToAdd.shadow = 0;

                XmlNodeList filterNodes = graphicItem.SelectNodes(@"descendant::filters/filter/name");
                foreach(XmlNode filter in filterNodes)
                {
                    if (filter.InnerText == "Border")
                    {
                        graphicItemToAdd.whiteBorder = 1;
                    }
                    else if (filter.InnerText == "DropShadow")
                    {
                        graphicItemToAdd.shadow = 1;
                    }
                }

                // maskShape is looked up only as a direct child. When it is absent, blank or the
                // literal text "null", the field keeps its initial value and the well insert sends
                // no @maskShape parameter.
                XmlNode xnMaskShape = graphicItem.SelectSingleNode(@"maskShape");
                if (xnMaskShape != null)
                    if (!string.IsNullOrWhiteSpace(xnMaskShape.InnerText))
                        if (xnMaskShape.InnerText != "null")
                            graphicItemToAdd.maskShape = xnMaskShape.InnerText;

                graphicItemsToAdd[gititer] = graphicItemToAdd;
            }
            layoutToSave.GraphicItems = graphicItemsToAdd;

            // Get caption items
            XmlNodeList captionItems = xmlPostData.SelectNodes(@"/page/graphicItems/caption");
            // Captions are caption elements sitting beside graphicItem elements under
            // /page/graphicItems.
            LayoutsTypeLayoutCaptionItem[] captionItemsArray = new LayoutsTypeLayoutCaptionItem[captionItems.Count];
            for (int citer = 0; citer < captionItems.Count; citer++)
            {
                XmlNode captionItemNode = captionItems[citer];

                LayoutsTypeLayoutCaptionItem captionItem = new LayoutsTypeLayoutCaptionItem();

                // Unlike wells, captions are numbered from 0: the third caption gets 2, which is
                // later sent as @captionIndex.
                captionItem.pageIndex = citer;
                captionItem.captionLocationX = float.Parse(captionItemNode.SelectSingleNode(@"descendant::positionX").InnerText);
                captionItem.captionLocationY = float.Parse(captionItemNode.SelectSingleNode(@"descendant::positionY").InnerText);
                captionItem.captionWidth = float.Parse(captionItemNode.SelectSingleNode(@"descendant::width").InnerText);
                captionItem.captionHeight = float.Parse(captionItemNode.SelectSingleNode(@"descendant::height").InnerText);
                captionItem.captionFontName = captionItemNode.SelectSingleNode(@"descendant::fontFamily").InnerText;
                captionItem.captionFontSize = float.Parse(captionItemNode.SelectSingleNode(@"descendant::fontSize").InnerText);
                captionItem.captionFontColor = captionItemNode.SelectSingleNode(@"descendant::fontColor").InnerText;

                string captionJustification = captionItemNode.SelectSingleNode(@"descendant::fontAlignment").InnerText;
                // Editor alignment names are mapped to the stored justification names; any other
                // value leaves captionJustification unset.
                switch (captionJustification)
                {
                    case "left": captionItem.captionJustification = "Near"; break;
                    case "center": captionItem.captionJustification = "Center"; break;
                    case "right": captionItem.captionJustification = "Far"; break;
                    case "justify": captionItem.captionJustification = "Justify"; break;
                }

                // bool.Parse accepts True or False in any letter case and throws on anything else,
                // which fails the request.
                bool captionBold = bool.Parse(captionItemNode.SelectSingleNode(@"descendant::isBold").InnerText);
                if (captionBold == true)
                {
                    captionItem.captionFontStyle = "Bold";
                }
                else
                {
                    captionItem.captionFontStyle = "Regular";
                }

                captionItemsArray[citer] = captionItem;
            }

            layoutToSave.CaptionItems = captionItemsArray;

            // Write data to db

            string newlyCreatedLayoutPK = null;

            try
            {
                // The first DBConn opens the connection and begins the transaction that every
                // later insert joins.
                DBConn();

                comm.CommandText = "LandaLin.AddNewLayout";
                comm.Parameters.AddWithValue("@clientTypeID", clientTypeID);
                comm.Parameters.AddWithValue("@applyTo", layoutToSave.applyTo);
                comm.Parameters.AddWithValue("@author", accountToken.token.accountID);

                // The new layout key is read from the first column of the first row. The cast
                // fails if that value is not a string, and a null or empty key aborts.
                newlyCreatedLayoutPK = (string)comm.ExecuteScalar();

                if (string.IsNullOrEmpty(newlyCreatedLayoutPK))
                {
                    throw new Exception("Failed to create new layout.");
                }
            }
            finally
            {
                DBDConn();
            }

            // wells
            foreach (LayoutsTypeLayoutGraphicItem graphicItem in layoutToSave.GraphicItems)
            {
                try
                {
                    // Each well gets its own command, so parameters from the previous procedure do
                    // not carry over.
                    DBConn();

                    comm.CommandText = "LandaLin.AddLayoutWell";
                    comm.Parameters.AddWithValue("@layoutPK", newlyCreatedLayoutPK);
                    comm.Parameters.AddWithValue("@pageIndex", graphicItem.pageIndex);
                    comm.Parameters.AddWithValue("@shadow", graphicItem.shadow);
                    comm.Parameters.AddWithValue("@whiteBorder", graphicItem.whiteBorder);
                    comm.Parameters.AddWithValue("@layoutX", graphicItem.positionX);
                    comm.Parameters.AddWithValue("@layoutY", graphicItem.positionY);
                    comm.Parameters.AddWithValue("@layoutRotation", graphicItem.rotation);
                    comm.Parameters.AddWithValue("@layoutWidth", graphicItem.width);
                    comm.Parameters.AddWithValue("@layoutHeight", graphicItem.height);
                    if (!string.IsNullOrEmpty(graphicItem.maskShape))
                        comm.Parameters.AddWithValue("@maskShape", graphicItem.maskShape);


                    // ExecuteNonQuery must report exactly one affected row. Any other count,
                    // including -1 when the procedure reports none, aborts the submission before
                    // the commit.
                    if (comm.ExecuteNonQuery() != 1)
                    {
                        throw new Exception("Error adding well information.");
                    }
                }
                finally
                {
                    DBDConn();
                }
            }

            //captions
            foreach (LayoutsTypeLayoutCaptionItem captionItem in layoutToSave.CaptionItems)
            {
                try
                {
                    // Same per-call command pattern as for wells, inside the same transaction.
                    DBConn();

                    comm.CommandText = "LandaLin.AddLayoutCaption";
                    comm.Parameters.AddWithValue("@layoutPK", newlyCreatedLayoutPK);
                    comm.Parameters.AddWithValue("@captionLocationX", captionItem.captionLocationX);
                    comm.Parameters.AddWithValue("@captionLocationY", captionItem.captionLocationY);
                    comm.Parameters.AddWithValue("@captionWidth", captionItem.captionWidth);
                    comm.Parameters.AddWithValue("@captionHeight", captionItem.captionHeight);
                    comm.Parameters.AddWithValue("@captionJustification", captionItem.captionJustification);
                    // The font family text from the page is sent as @fontPK.
                    comm.Parameters.AddWithValue("@fontPK", captionItem.captionFontName);
                    comm.Parameters.AddWithValue("@fontSize", captionItem.captionFontSize);
                    comm.Parameters.AddWithValue("@fontStyle", captionItem.captionFontStyle);
                    comm.Parameters.AddWithValue("@fontColor", captionItem.captionFontColor);
                    comm.Parameters.AddWithValue("@captionIndex", captionItem.pageIndex);

                    if (comm.ExecuteNonQuery() != 1)
                    {
                        throw new Exception("Error adding caption information.");
                    }
                }
                finally
                {
                    DBDConn();
                }
            }

            // corresponding layoutCategories db entries

            if (isBook)
            {
                // Categories are split on commas without trimming: "3,7" gives two inserts,
                // linking the layout to categories 3 and 7.
                string[] allSelectedLayoutCategories = layoutCategories.Split(',');
                foreach (string layoutCategory in allSelectedLayoutCategories)
                {
                    try
                    {
                        DBConn();

                        comm.CommandText = "LandaLin.AddLayoutToCategory";
                        comm.Parameters.AddWithValue("@layoutCategoryPK", layoutCategory);
                        comm.Parameters.AddWithValue("@layoutPK", newlyCreatedLayoutPK);

                        if (comm.ExecuteNonQuery() != 1)
                        {
                            throw new Exception("Error adding layout to layout category.");
                        }
                    }
                    finally
                    {
                        DBDConn();
                    }
                }
            }

            // Reached only after every insert has succeeded, so the layout and its wells, captions
            // and category links become visible together.
            trans.Commit();
            resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.OK, "<LayoutPK>" + newlyCreatedLayoutPK + "</LayoutPK>");
        }
        catch (Exception ex)
        {
            // Keeps a specific code such as bad post or missing permission when one was set before
            // the throw.
            if (string.IsNullOrEmpty(resultXML))
            {
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.E_GENERIC_FAILURE);
            }
            // The log records only whether a token was present, never the token itself.
            Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0",
            	"Error in SubmitLayout.\ntoken=" + (string.IsNullOrEmpty(tokenStr) ? "<empty>" : "<provided>") + "\nlayoutCategories=" + layoutCategories + "\nclientTypeID=" + clientTypeID.ToString() + "\nuserID=" + ((accountToken != null ? accountToken.token.accountID : null) ?? "<not loaded>"), ex, EventLogEntryType.Warning);
        }
        finally
        {
            // conn is still null when the request failed before the first DBConn.
            if (conn != null) conn.Close(); // a transaction not committed is rolled back
            Response.Clear();
            Response.ContentType = "text/xml";
            Response.Write(resultXML);
            Response.End();
        }
    }


    protected void DBConn()
    {
        try
        {
            if (conn == null)
            {
                // Pilot.Lookup supplies the connection string. The connection and its transaction
                // are created once per page instance and reused by every later call.
                conn = new SqlConnection(Pilot.Lookup("", "LandaLin"));
                conn.Open();
                trans = conn.BeginTransaction();
            }

            // A fresh stored-procedure command per call keeps each procedure's parameters
            // separate. Each call may run for up to 60 seconds.
            comm = new SqlCommand();
            comm.CommandTimeout = 60;
            comm.Connection = conn;
            comm.Transaction = trans;
            comm.CommandType = CommandType.StoredProcedure;
        }
        catch (Exception ex)
        {
            Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0",
                "Could not initialize database connection.", ex, EventLogEntryType.Error);
            // After logging, the exception is rethrown so Page_Load's catch still builds the
            // failure response.
            throw;
        }
    }

    protected void DBDConn()
    {
        // Only the command is dropped; the connection and transaction stay open for the next
        // DBConn and for the final Commit.
        comm = null;
    }
}
