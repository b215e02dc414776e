/*
 * Takes a posted design project (form fields plus an uploaded XML project file), checks the
 * account token's permission, parses the project into a ThemeProject, and writes backgrounds,
 * embellishments, the design, its pages, wells and captions to the database through stored
 * procedures. Page_Load runs the whole sequence. ValidateRequest must run before ExtractXMLData
 * because it reads the upload text and sets IsFixed, ClientTypeID and bgType. ExtractXMLData then
 * walks the pages through ProcessPageXml and ProcessImageXml. The shared resultXML field carries
 * the reply: a helper that knows a specific return code sets it before throwing, and the finally
 * block always writes it as text/xml.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using LandaLin.Core;
using LandaLin.Core.DataAccessServices;
using LandaLin.Core.Helpers;
using LandaLin.Core.Logger;
using LandaLin.Core.Objects;
using LandaLin.Core.Utility;


public partial class SubmitDesign : System.Web.UI.Page
{
    //Constants
    protected const string backerSuffix = " - backer";
    /// <summary>
    /// Used as the event log source name for both the request log entry and any logged exception.
    /// </summary>
    protected const string applicationName = "Vellevan Server, Version 0.1.0";
    //Member variables

    //input fields
    protected string tokenString;
    /// <summary>
    /// Raw text of the first uploaded file; ValidateRequest fills it and ExtractXMLData parses it.
    /// </summary>
    protected string projectXMLText;
    /// <summary>
    /// Combined with an image's client ID in GetServerUrlByClientID to find the user's stored
    /// image.
    /// </summary>
    protected string emailAddress;
    /// <summary>
    /// Holds only the page nodes whose pageType child is 'P'; their position becomes the page
    /// index.
    /// </summary>
    protected XmlNodeList pagesXML;

    // project
    protected ThemeProject theme = new ThemeProject();
    /// <summary>
    /// Loaded once in ExtractXMLData and searched again by ProcessImageXml for each image id.
    /// </summary>
    protected XmlDocument projectXML = new XmlDocument();
    /// <summary>
    /// For books, holds the back, spine and front cover pages in that order, so they become custom
    /// pages 'C' 0, 1 and 2.
    /// </summary>
    protected List<XmlNode> customPagesXML = new List<XmlNode>();

    // misc
    protected VellevanImageType bgType;
    /// <summary>
    /// One helper instance serves every stored procedure call made by this page.
    /// </summary>
    private DBHelper dbHelper = new DBHelper("default", "default");
    /// <summary>
    /// Replaced by a fresh list before each stored procedure call, so parameters from one call
    /// never carry into the next.
    /// </summary>
    private List<SqlParameter> parameters;
    /// <summary>
    /// Stays empty until a step sets a specific code; the catch block uses that emptiness to decide
    /// whether to build an UnknownError reply.
    /// </summary>
    protected string resultXML;

    //Event handlers

    protected void Page_Load(object sender, EventArgs e)
    {
        try
        {
            // Logging comes first so that posts rejected by ValidateRequest still leave an entry
            // in the event log.
            LogRequest();
            ValidateRequest();
            ExtractXMLData();

            // Server-specific stuff here
            foreach(var background in theme.Images.Where(i => !i.IsInMDS))
            {
                // User images that are not server assets are registered first with the product's
                // bgType, and the returned server GUID replaces the client ID. Server assets
                // already carry their GUID from ProcessImageXml.
                if(!background.IsServerAsset)
                {
                    string userImageUrl = GetServerUrlByClientID(background.GuidString);
                    background.GuidString = DALVellevanImage.RegisterNewImage(bgType, background.ImageName, userImageUrl, true);
                }

                // The image info must contain a background node. If it does not, the GUID did not
                // resolve, and the error names the page type and index, for example "P3".
                XmlDocument imageInfo = DALVellevanImage.GetImageInfo(background.GuidString);
                XmlNode urlNode = imageInfo.SelectSingleNode(@"/BackgroundsNavigation/backgrounds/navElement/background");
                if(urlNode == null)
                {
                    resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.InvalidImageURL);
                    throw new Exception("Invalid Image URL (Image ID = " + background.GuidString + ") on page " + background.Well.Page.PageType.ToString() + background.Well.Page.PageIndex.ToString() + ".");
                }

                // The three URLs are copied onto the image so the later AddNewBackground and
                // AddNewEmbellishment calls can store them.
                background.OriginalUrl = urlNode.SelectSingleNode(@"highres").InnerText;
                background.WorkUrl = urlNode.SelectSingleNode(@"lowres").InnerText;
                background.ThumbnailUrl = urlNode.SelectSingleNode(@"thumbnail").InnerText;
            }

            // now that the project is complete, we can build the background group.
            if (theme.IsBook)
            {
                // Collects the distinct, non-empty background GUIDs of the book's pages as a comma
                // list. For example, GUIDs a, b, a give "a,b," before the trailing comma is cut.
                StringBuilder sb = new StringBuilder();

                foreach (string bGuid in theme.Pages.Where(p => p.Background != null && p.Background.ImageAsset != null).Select(p => p.Background.ImageAsset.GuidString).Distinct())
                {
                    if (!String.IsNullOrEmpty(bGuid))
                    {
                        sb.Append(bGuid + ",");
                    }
                }

                // The remote call is made only when at least one background GUID was found.
                if (sb.Length > 0)
                {
                    sb.Remove(sb.Length - 1, 1); // remove trailing ','
                    // The theme name is URL-escaped, with null sent as empty; the GUID list is
                    // appended as built.
                    string url = Pilot.Access["prodBackgroundsDB"] + "/PrivateServices/AddToTheme.aspx?theme=" + Uri.EscapeDataString(theme.Name ?? "") + "&backgroundIDs=" + sb.ToString();

                    // All data travels in the query string, so the POST has an empty body.
                    // KeepAlive false closes the connection after the reply.
                    var request = (HttpWebRequest)WebRequest.Create(url);
                    request.Method = "POST";
                    request.KeepAlive = false;
                    request.ContentLength = 0;

                    XmlDocument result = new XmlDocument();
                    using (var response = (HttpWebResponse)request.GetResponse())
                    {
                        using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                        {
                            // The reply must be XML; if it is not, LoadXml throws and the catch
                            // block reports UnknownError.
                            result.LoadXml(sr.ReadToEnd());
                        }
                    }

                    int retVal;
                    // The Result element is parsed as an int. Zero means success, and any other
                    // value aborts with InvalidImageURL.
                    retVal = int.Parse(result.SelectSingleNode("/ServiceResult/Result").InnerText);
                    if (retVal != 0)
                    {
                        resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.InvalidImageURL);
                        throw new Exception("Failed to create background group." + "\n");
                    }
                }
            }

            // Grouping by ImageGuid and taking First inserts each distinct image once, even when
            // several pages use it. Sorting a group by its own key keeps enumeration order, so the
            // earliest occurrence is the one inserted.
            foreach (var bg in theme.BackgroundImages.Where(i => !i.IsInMDS).GroupBy(i => i.ImageGuid)
            .Select(g => g.OrderByDescending(b => b.ImageGuid)).Select(g => g.First()))
            {
                parameters = new List<SqlParameter>();
                parameters.Add(DBHelper.NewParameter("@backgroundPK", bg.GuidString, false));
                parameters.Add(DBHelper.NewParameter("@highresFile", bg.OriginalUrl, false));
                parameters.Add(DBHelper.NewParameter("@lowresFile", bg.WorkUrl, false));
                parameters.Add(DBHelper.NewParameter("@thumbnailFile", bg.ThumbnailUrl, false));
                // The description joins the theme name, '#', the page type and the page index, for
                // example "Winter#P3".
                parameters.Add(DBHelper.NewParameter("@description", theme.Name + "#" + bg.Well.Page.PageType.ToString() + bg.Well.Page.PageIndex.ToString(), false));
                dbHelper.GetQueryRowCount("AddNewBackground", parameters);
            }

            foreach (var em in theme.WellImages.Where(i => !i.IsInMDS).GroupBy(i => i.ImageGuid)
            .Select(g => g.OrderByDescending(b => b.ImageGuid)).Select(g => g.First()))
            {
                // The well is cast to PageWell to reach WellIndex. The description then adds
                // ",wellIndex", for example "Winter#P3,2".
                PageWell well = (PageWell)em.Well;
                parameters = new List<SqlParameter>();
                parameters.Add(DBHelper.NewParameter("@guid", em.GuidString, false));
                parameters.Add(DBHelper.NewParameter("@highresFile", em.OriginalUrl, false));
                parameters.Add(DBHelper.NewParameter("@lowresFile", em.WorkUrl, false));
                parameters.Add(DBHelper.NewParameter("@thumbnailFile", em.ThumbnailUrl, false));
                string description = theme.Name + "#" + well.Page.PageType.ToString() + well.Page.PageIndex.ToString() + ',' + well.WellIndex.ToString();
                parameters.Add(DBHelper.NewParameter("@description", description, false));
                dbHelper.GetQueryRowCount("AddNewEmbellishment", parameters);
            }

            // call stored procedure to create new theme
            string newThemeID = null;
            // Design-level fields come from the form (client type, categories) and from the
            // project XML (name, id, default font).
            parameters = new List<SqlParameter>();
            parameters.Add(DBHelper.NewParameter("@description", theme.Name, false));
            parameters.Add(DBHelper.NewParameter("@userProjectClientID", theme.UserProjectClientID, false));
            parameters.Add(DBHelper.NewParameter("@clientTypeID", theme.ClientTypeID, false));
            // Backer themes get no DesignPreview in ExtractXMLData, so the client image parameters
            // are only sent for non-backers.
            if (!theme.IsBacker)
            {
                parameters.Add(DBHelper.NewParameter("@clientThumbnail", theme.DesignPreview.ThumbnailUrl, false));
                parameters.Add(DBHelper.NewParameter("@clientImage", theme.DesignPreview.OriginalUrl, false));
            }
            parameters.Add(DBHelper.NewParameter("@themeCategory", theme.DesignCategory, true));
            parameters.Add(DBHelper.NewParameter("@fontPK", theme.DefaultFont.FontFace, true));
            parameters.Add(DBHelper.NewParameter("@fontSize", theme.DefaultFont.FontSize, false));
            parameters.Add(DBHelper.NewParameter("@fontStyle", theme.DefaultFont.FontStyle, false));
            parameters.Add(DBHelper.NewParameter("@fontColor", theme.DefaultFont.FontColor, false));
            parameters.Add(DBHelper.NewParameter("@layoutCategoryPK", theme.LayoutCategory, true));
            // Book genie is enabled exactly when the layout is not fixed.
            parameters.Add(DBHelper.NewParameter("@bookGenieEnabled", !theme.IsFixed, false));
            parameters.Add(DBHelper.NewParameter("@isBacker", theme.IsBacker, false));
            // The scalar returned is the new design ID, which every later call uses. An empty
            // result aborts, and because resultXML is unset, the reply is UnknownError.
            newThemeID = dbHelper.GetQueryScalar<string>("AddNewDesign", parameters);
            if (string.IsNullOrEmpty(newThemeID))
            {
                throw new Exception("Failed to create Design.");
            }

            // call stored procedure to add background group ID to new theme
            foreach (string bgGuid in theme.BackgroundImages.Select(b => b.GuidString).Distinct())
            {
                // Links every distinct background GUID to the new theme, including MDS backgrounds
                // that were not inserted above.
                parameters = new List<SqlParameter>();
                parameters.Add(DBHelper.NewParameter("@backgroundPK", bgGuid, false));
                parameters.Add(DBHelper.NewParameter("@themePK", newThemeID, false));
                dbHelper.GetQueryRowCount("AddExistingBGToTheme", parameters);
            }

            // do the pages
            foreach (var pg in theme.Pages.Where(p => !String.IsNullOrEmpty(p.LayoutID)))
            {
                // Pages without a layout ID are skipped here, though their wells are still written
                // below.
                AddPageToTheme(newThemeID, pg);
            }

            // do the wells
            foreach (PageWell well in theme.Pages.SelectMany(p => p.Wells))
            {
                // Every well on every page is written, whether it holds an image, a border or
                // both.
                parameters = new List<SqlParameter>();
                parameters.Add(DBHelper.NewParameter("@themePK", newThemeID, false));
                parameters.Add(DBHelper.NewParameter("@pageType", well.Page.PageType, false));
                parameters.Add(DBHelper.NewParameter("@pageIndex", well.Page.PageIndex, false));
                parameters.Add(DBHelper.NewParameter("@wellIndex", well.WellIndex, false));
                // The embellishment and border parameters are optional and are added only when the
                // well has them.
                if (well.ImageAsset != null && well.ImageAsset.GuidString != null)
                {
                    parameters.Add(DBHelper.NewParameter("@embellishmentGuid", well.ImageAsset.GuidString, false));
                }
                if (!String.IsNullOrWhiteSpace(well.Border))
                {
                    parameters.Add(DBHelper.NewParameter("@borderColor", well.BorderColor, false));
                    parameters.Add(DBHelper.NewParameter("@borderThickness", well.BorderThickness, false));
                }
                // Zero affected rows is treated as a failed insert and stops the whole submission.
                if (dbHelper.GetQueryRowCount("AddWellToTheme", parameters) == 0)
                {
                    throw new Exception(String.Format("Failed to add well {0} to theme on page {1}{2}.", well.WellIndex.ToString(), well.Page.PageType.ToString(), well.Page.PageIndex.ToString()));
                }
            }

            // do the captions
            foreach (ProjectCaption caption in theme.Captions)
            {
                // A caption that cannot be stored aborts with ProductCreationFailed.
                if(!caption.AddCaptionToDB(newThemeID))
                {
                    resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.ProductCreationFailed);
                    throw new Exception("Could not match up caption " + caption.CaptionIndex.ToString() + " on page " + caption.Page.PageIndex.ToString() + ".");
                }
            }

            // On success the reply carries the new theme ID inside a Message element.
            string resultMessage = "<Message>" + newThemeID + "</Message>";
            resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.Success, resultMessage);
        }
        catch(Exception ex)
        {
            // Keeps any specific code a helper already set; otherwise the exception text becomes
            // the message of an UnknownError reply.
            if(string.IsNullOrEmpty(resultXML))
            {
                string resultMessage = "<Message>" + ex.Message + "</Message>";
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.UnknownError, resultMessage);
            }
            // Failures are recorded as warnings, with applicationName as the source.
            Logger.SystemEventLog.WriteException(applicationName, "Error in SubmitDesign.\n", ex, System.Diagnostics.EventLogEntryType.Warning);
        }
        finally
        {
            // Clear discards any page output, so the response body is only resultXML.
            Response.Clear();
            Response.ContentType = "text/xml";
            Response.Write(resultXML);
            Response.End();
        }
    }

    //Support methods

    protected void AddPageToTheme(string designID, LandaLin.Core.Objects.ProjectPage page)
    {
        // call stored procedure to add page to new theme
        parameters = new List<SqlParameter>();
        // Called once per page that has a layout ID, after AddNewDesign has returned designID.
        parameters.Add(DBHelper.NewParameter("@themePK", designID, false));
        parameters.Add(DBHelper.NewParameter("@pageIndex", page.PageIndex, false));
        parameters.Add(DBHelper.NewParameter("@layoutPK", page.LayoutID, false));
        // In backer themes every page is stored with type 'B', whatever type the page itself has.
        parameters.Add(DBHelper.NewParameter("@pageType", theme.IsBacker ? 'B' : page.PageType, false));
        parameters.Add(DBHelper.NewParameter("@isRepeatable", page.IsRepeatable, false));
        if (page.Background != null)
        {
            // The background GUID is sent only when the page has a background well.
            parameters.Add(DBHelper.NewParameter("@backgroundPK", page.Background.ImageAsset.GuidString, true));
        }

        // Fewer than one affected row throws; Page_Load then reports UnknownError with this
        // message.
        if (dbHelper.GetQueryRowCount("AddPageToTheme", parameters) < 1)
        {
            throw new Exception("Failed to add page to theme.");
        }
    }

    protected void LogRequest()
    {
        // The message depends only on whether a file was uploaded.
        string requestMessage;
        //Log the request
        if (Request.Files.Count == 0)
        {
            // Without an upload, only the absence of the file is logged.
            requestMessage = "\nNo uploaded files found!";
        }
        else
        {
            // With an upload, the token field and the raw isFixed, clientTypeID, designCategory
            // and layoutCategory form values are logged.
            requestMessage = "tokenString=" + tokenString + "\n" + "isFixed=" + Request["isFixed"] + "\n" + "clientTypeID=" + Request["clientTypeID"] + "\n" + "designCategory=" + Request["designCategory"] + "\n" + "layoutCategory=" + Request["layoutCategory"];
        }

        Logger.SystemEventLog.WriteMessage(applicationName, requestMessage, System.Diagnostics.EventLogEntryType.Information);
    }

    protected void ValidateRequest()
    {
        // Design and layout category are stored before any check runs; layout category goes
        // through FrameworkHelper.TryParse.
        tokenString = Request["token"];
        theme.DesignCategory = Request["designCategory"];
        theme.LayoutCategory = FrameworkHelper.TryParse<int>(Request["layoutCategory"]);
        emailAddress = Request["emailAddress"];

        if (Request.Files.Count == 0)
        {
            // No return code is set here, so the reply is UnknownError carrying this message.
            throw new Exception("Missing project file.");
        }
        // Only the first uploaded file is read, as the project XML text.
        StreamReader sr = new StreamReader(Request.Files[0].InputStream);
        projectXMLText = sr.ReadToEnd();

        bool newIsFixed;
        int newClientTypeID;
        // The token, the project text, a bool isFixed and an int clientTypeID are all required.
        // For example, isFixed="yes" fails bool.TryParse and gives IncorrectPostFormat.
        if ((string.IsNullOrEmpty(tokenString)
            || string.IsNullOrEmpty(projectXMLText)
            || !bool.TryParse(Request["isFixed"], out newIsFixed)
            || !int.TryParse(Request["clientTypeID"], out newClientTypeID)))
        {
            resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.IncorrectPostFormat);
            throw new Exception("Bad post format.");
        }

        if (string.IsNullOrEmpty(emailAddress))
        {
            resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.IncorrectPostFormat);
            throw new Exception("Bad post format.");
        }

        // Both values are assigned only after the parses above succeeded.
        theme.IsFixed = newIsFixed;
        theme.ClientTypeID = newClientTypeID;

        //Verify the security token
        AccountToken token = Account.GetDecryptedToken(tokenString);
        // A null result means the token could not be decrypted into an account token.
        if (token == null)
        {
            resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.BadAccountToken);
            throw new Exception("Bad account token.");
        }

        // The token's specialOps value is read as SpecialOpsFlags, and the CanBuildTheme bit must
        // be set.
        var flags = (SpecialOpsFlags)token.token.specialOps;
        if (!flags.HasFlag(SpecialOpsFlags.CanBuildTheme))
        {
            resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.AccountLacksRequiredPermission);
            throw new Exception("Account lacks required permission.");
        }

        // The client type picks the image type used when Page_Load registers backgrounds: 101
        // calendar, 102 and 103 album tileable, 104 and 105 8x8 book page. Any other value gives
        // BadProductType.
        switch (newClientTypeID)
        {
            case 101:
                bgType = VellevanImageType.CalendarPageBackground;
                break;
            case 102:
            case 103:
                bgType = VellevanImageType.AlbumPageTileableBackground;
                break;
            case 104:
            case 105:
                bgType = VellevanImageType.Bookpage8x8Background;
                break;
            default:
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.BadProductType);
                throw new Exception("Unsupported product type: " + newClientTypeID.ToString());
        }

    }

    protected void ExtractXMLData()
    {
        // Malformed XML throws here and is reported as UnknownError.
        projectXML.LoadXml(projectXMLText);

        // The name node must exist; a missing required node fails on InnerText and also ends as
        // UnknownError.
        theme.Name = projectXML.SelectSingleNode(@"/Project/name").InnerText;

        // The backer suffix is removed from the name. For example, "Winter - backer" becomes
        // "Winter", with IsBacker set to true.
        if (theme.IsBackerType && theme.Name.EndsWith(backerSuffix))
        {
            theme.Name = theme.Name.Replace(backerSuffix, "");
            theme.IsBacker = true;
        }
        else
        {
            theme.IsBacker = false;
        }

        // The project id must parse as a Guid. It is stored in "N" format: 32 hex digits with no
        // hyphens.
        theme.UserProjectClientID = Guid.Parse(projectXML.SelectSingleNode("Project/id").InnerText).ToString("N");
        theme.DefaultFont.FontFace = projectXML.SelectSingleNode(@"/Project/defaultFontFamily").InnerText;
        theme.DefaultFont.FontSize = float.Parse(projectXML.SelectSingleNode(@"/Project/defaultFontSize").InnerText);
        theme.DefaultFont.FontColor = int.Parse(projectXML.SelectSingleNode(@"/Project/defaultFontColor").InnerText);
        theme.DefaultFont.IsBold = bool.Parse(projectXML.SelectSingleNode(@"/Project/defaultFontIsBold").InnerText);
        theme.DefaultFont.IsItalic = bool.Parse(projectXML.SelectSingleNode(@"/Project/defaultFontIsItalic").InnerText);
        pagesXML = projectXML.SelectNodes(@"/Project/pages/page[pageType='P']");

        // custom pages
        if (theme.IsBook)
        {
            // For books, each cover element's pageID selects the page node whose id matches it.
            customPagesXML.Add(projectXML.SelectSingleNode(@"/Project/pages/page[(id='" + projectXML.SelectSingleNode(@"/Project/coverElements/customCoverBack/pageID").InnerText + "')]"));
            customPagesXML.Add(projectXML.SelectSingleNode(@"/Project/pages/page[(id='" + projectXML.SelectSingleNode(@"/Project/coverElements/customCoverSpine/pageID").InnerText + "')]"));
            customPagesXML.Add(projectXML.SelectSingleNode(@"/Project/pages/page[(id='" + projectXML.SelectSingleNode(@"/Project/coverElements/customCoverFront/pageID").InnerText + "')]"));
        }

        // do the preview
        if (!theme.IsBacker)
        {
            XmlNode bestRectImageNode = null;
            // The default preview type is 8x8 for books and 46x36 otherwise; a 500-wide match
            // switches it to square.
            VellevanImageType bestRectImgType = theme.IsBook ? VellevanImageType.PreviewImage8x8 : VellevanImageType.PreviewImage46x36;

            foreach (XmlNode imageNode in projectXML.SelectNodes(@"/Project/images/image"))
            {
                // Candidate dimensions are 114x90 for non-cards, 456x360 for any product, and
                // 2175x1886 or 500x500 for cards.
                if ((!theme.IsCard && (imageNode[@"width"].InnerText == @"114" && imageNode[@"height"].InnerText == @"90"))
                    || (imageNode[@"width"].InnerText == @"456" && imageNode[@"height"].InnerText == @"360")
                    || (theme.IsCard && ((imageNode[@"width"].InnerText == @"2175" && imageNode[@"height"].InnerText == @"1886")
                        || (imageNode[@"width"].InnerText == @"500" && imageNode[@"height"].InnerText == @"500"))))
                {
                    // The candidate must not be referenced by any graphicItem, so images placed on
                    // pages are skipped. Because of the break, the first unused match wins.
                    if (projectXML.SelectSingleNode(@"//graphicItem[imageID='" + imageNode[@"id"].InnerText + @"']") == null)
                    {
                        bestRectImageNode = imageNode;

                        if (imageNode[@"width"].InnerText == @"500")
                        {
                            bestRectImgType = VellevanImageType.PreviewImageSquare;
                        }
                        break;
                    }
                }
            }

            // If no unused image had a candidate size, the submission fails with
            // PreviewImageNotFound.
            if (bestRectImageNode == null)
            {
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.PreviewImageNotFound);
                throw new Exception("Design preview image not found.");
            }

            string bestImgName = bestRectImageNode[@"filename"].InnerText;
            // The preview name drops only the last extension, for example "cover.final.png"
            // becomes "cover.final".
            string bestPreviewName = bestImgName.Remove(bestImgName.LastIndexOf('.'));
            // The preview file is found as a user image through the submitter's email and the
            // image's client id.
            string bestRectangleURL = GetServerUrlByClientID(bestRectImageNode[@"id"].InnerText);

            //I can pass in the either serverURL or the clientID and best scale will work.
            string bestImageVellevanGUID = DALVellevanImage.RegisterNewImage(bestRectImgType, bestPreviewName, bestRectangleURL, true);
            // The registered image's info is read back to get its highres and thumbnail URLs for
            // DesignPreview.
            XmlDocument bestScaleInfo = DALVellevanImage.GetImageInfo(bestImageVellevanGUID);
            string urlToImageBestScaleExt = bestScaleInfo.SelectSingleNode(@"/BackgroundsNavigation/backgrounds/navElement/background/highres").InnerText;
            string urlToThumbnailBestScaleExt = bestScaleInfo.SelectSingleNode(@"/BackgroundsNavigation/backgrounds/navElement/background/thumbnail").InnerText;

            theme.DesignPreview = new ProjectImage(bestImageVellevanGUID, urlToImageBestScaleExt, bestPreviewName, urlToThumbnailBestScaleExt);
        }

        // Regular pages are numbered from 0 by their position among the 'P' page nodes.
        for (short i = 0; i < pagesXML.Count; i++)
        {
            ProcessPageXml(pagesXML[i], new ProjectPage(theme, 'P', i));
        }

        // Custom cover pages get type 'C' and indexes 0 to 2, in the order they were added.
        for (short i = 0; i < customPagesXML.Count; i++)
        {
            ProcessPageXml(customPagesXML[i], new ProjectPage(theme, 'C', i));
        }
    }

    protected void ProcessPageXml(XmlNode pageXml, ProjectPage projectPage)
    {
        projectPage.LayoutID = pageXml[@"currentLayout"].InnerText;
        // A page is repeatable when its index is above 2 or it is custom. For example, P0 to P2
        // are not repeatable, but P3 is.
        projectPage.IsRepeatable = (projectPage.PageIndex > 2 || projectPage.PageType == 'C');

        if (theme.IsFixed || projectPage.PageType == 'C') // only custom pages in fixed layout projects any, only book covers in unfixed
        {
            // background

            XmlNode bgImgIDNode = pageXml.SelectSingleNode(@"background/graphicItem/imageID");
            // A background well is created only when the background graphicItem has a non-empty
            // imageID, and that image is built against the new well.
            if (bgImgIDNode != null && !String.IsNullOrEmpty(bgImgIDNode.InnerText))
            {
                BackgroundWell bg = new BackgroundWell(projectPage);
                string imageID = bgImgIDNode.InnerText;
                ProjectImage img = ProcessImageXml(imageID, bg);
            }

            // captions
            XmlNodeList captions = pageXml.SelectNodes(@"graphicItems/caption");
            // Captions are parsed only for fixed themes, so cover pages of unfixed themes carry no
            // captions.
            if (theme.IsFixed)
            {
                for (byte captionIndex = 0; captionIndex < captions.Count; captionIndex++)
                {
                    XmlNode captionXML = captions[captionIndex];
                    ProjectCaption caption = new ProjectCaption(projectPage, captionIndex);
                    caption.ParseXml(captionXML);
                }
            }

            // pictures
            XmlNodeList pictures = pageXml.SelectNodes(@"graphicItems/graphicItem"); // wells
            // The well index is the graphicItem's position, so indexes match the client's order
            // even when some items have no image.
            for (byte wellIndex = 0; wellIndex < pictures.Count; wellIndex++)
            {
                XmlNode imageIDNode = pictures[wellIndex][@"imageID"];
                if (imageIDNode != null)
                {
                    string imageID = imageIDNode.InnerText;
                    if (!String.IsNullOrEmpty(imageID) && imageID != "null") // Flash sends "null" as a string because it's dumb.
                    {
                        PageWell well = projectPage.GetWell(wellIndex);
                        ProcessImageXml(imageIDNode.InnerText, well);
                    }
                }

                // The Border filter's value is stored on the well as its border.
                XmlNode borderFilterNode = pictures[wellIndex].SelectSingleNode(@"filters/filter[name='Border']");
                // A non-blank border value is kept for cards, and for other products only when it
                // differs from "16777215|1".
                if (borderFilterNode != null && borderFilterNode[@"value"] != null && !String.IsNullOrWhiteSpace(borderFilterNode[@"value"].InnerText)
                    && (theme.IsCard || borderFilterNode[@"value"].InnerText != @"16777215|1"))
                {
                    PageWell well = projectPage.GetWell(wellIndex);
                    well.Border = borderFilterNode[@"value"].InnerText;
                }
            }
        }
    }

    protected ProjectImage ProcessImageXml(string imageID, ImageWell well = null)
    {
        // Looks up the project's image node by id and reads its originalURL. The ID length and URL
        // prefix then decide the kind of asset.
        XmlNode imageNode = projectXML.SelectSingleNode(@"/Project/images/image[id='" + imageID + "']");
        string imageURL = imageNode["originalURL"].InnerText;

        var ret = new ProjectImage(imageID, imageURL, well: well);

        // A 32-character ID is treated as a server asset. It counts as in MDS when its URL starts
        // with the static MDS prefix.
        if (imageID.Length == 32)
        {
            // this is a 32-character hex GUID of a server-side asset
            ret.IsServerAsset = true;
            ret.IsInMDS = imageURL.StartsWith("app-storage:/MDS/Static/");
        }
        else if (imageURL.StartsWith("http://"))
        {
            // For http URLs, the GUID is the 32 characters that start 16 characters after the
            // position where "/download/" begins.
            ret.GuidString = imageURL.Substring(imageURL.IndexOf("/download/") + 16, 32);
            ret.IsServerAsset = true;
            ret.IsInMDS = false;
        }
        else if (imageURL.StartsWith("app-storage:/MDS/Static/")) // embellishment from flash
        {
            // Static MDS embellishments are server assets already in MDS, so Page_Load does not
            // register them.
            ret.IsServerAsset = ret.IsInMDS = true;
        }
        else if (imageURL.StartsWith("file")) // regular user image
        {
            // File URLs are user images. They are neither server assets nor in MDS, so Page_Load
            // registers them, using the file name without its extension.
            ret.IsServerAsset = ret.IsInMDS = false;

            string fileOrigName = imageNode["filename"].InnerText;
            ret.ImageName = fileOrigName.Remove(fileOrigName.LastIndexOf('.'));
        }
        else
        {
            // Any other URL prefix aborts with InvalidImageURL.
            resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.InvalidImageURL);
            throw new Exception(String.Format("Bad image ID {0}, URL {1}.", imageID, imageURL));
        }

        return ret;
    }

    protected string GetServerUrlByClientID(string clientID)
    {
        var userImage = new UserImage();
        // Returns the stored file path of the image matching the submitter's email and this client
        // ID. A failed lookup aborts with BadUserImageID.
        if (!userImage.GetUserImageByEmailAddressAndClientID(emailAddress, clientID))
        {
            resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.BadUserImageID);
            throw new Exception("Image " + clientID + " from emailAddress " + emailAddress + " not found in DB.");
        }

        return userImage.FilePath;
    }
}
