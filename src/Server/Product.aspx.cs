/*
 * Serves available products as XML per language, cached for the refreshTime setting. Page_Load
 * settles the product ID. For ID 1 it refetches through DALProduct when the cached timestamp is
 * missing or stale, stores the XML and timestamp under paired keys, and writes the XML. Postbacks
 * get a cleared, ended response.
 */
using System;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

using LandaLin.Core.Logger;
using LandaLin.Core.Objects;
using LandaLin.Core.DataAccessServices;
using LandaLin.Core;
using Core.Helpers;


/// <summary>
/// Handles the retrieval Available Products information.
/// </summary>
public partial class Product : System.Web.UI.Page
{
    /// <summary>
    /// Main entry point for the application.
    /// </summary>
    /// <param name="sender">Not used but must be present.</param>
    /// <param name="e">Click event arguments.</param>
    protected void Page_Load(Object sender, EventArgs e)
    {
        if (!this.IsPostBack)
        {
            string     productID    = Request["ID"];
            // A null or empty ID means 1, the only ID the switch below answers; other IDs write
            // nothing here.
            if (string.IsNullOrEmpty(productID)) productID = "1";
            string     language     = Request["lang"];
            string     accountOID   = (string)Session["AccountOID"];
            // Minutes a cached entry stays current; int.Parse throws if the setting is missing or
            // not numeric.
            int        refreshTime  = int.Parse(System.Configuration.ConfigurationManager.AppSettings["refreshTime"]);

            // A missing timestamp becomes DateTime.MinValue, so the first request for a key
            // fetches.
            DateTime dtCachedTimestamp = (ServerDataCache.Instance.AppValues[this.GetProductTimestampKey(productID, language)] != null) ? (DateTime)ServerDataCache.Instance.AppValues[this.GetProductTimestampKey(productID, language)] : DateTime.MinValue;
            switch (productID)
            {
                case "1":
                    {
                        TimeSpan ts;

                        ts = System.DateTime.Now.Subtract(dtCachedTimestamp);

                        string cProductsXML;
                        if (ts.TotalMinutes > refreshTime)
                        {
                            DALProduct dalProduct = new DALProduct();

                            // Fetches in en when lang is absent but caches under a key ending in
                            // an underscore, e.g. products_1_ rather than products_1_en.
                            cProductsXML = dalProduct.GetAvailableProductsXML(language ?? "en");

                            // Data is stored before its timestamp, under paired keys built by the
                            // two helpers below.
                            ServerDataCache.Instance.AppValues[this.GetProductKey(productID, language)]          = cProductsXML;
                            ServerDataCache.Instance.AppValues[this.GetProductTimestampKey(productID, language)] = DateTime.Now;
                        }
                        else
                        {            
                            cProductsXML = (string)ServerDataCache.Instance.AppValues[this.GetProductKey(productID, language)];
                        }

                        Response.Clear();
                        Response.ContentType = "text/xml";
                        // Last-Modified is the time of this response, not of the cached fetch.
                        Response.Cache.SetLastModified(DateTime.Now);
                        Response.Write(cProductsXML);
                        Response.End();
                        break;
                    }
            }
        }
        else
        {
            // A postback gets an empty response.
            Response.Clear();
            Response.End();
        }
    }

    private string GetProductTimestampKey(string id, string lang)
    {
        return GetProductKey(id, lang) + "_timestamp";
    }

    private string GetProductKey(string id, string lang)
    {
        return "products_" + id + "_" + lang;
    }
}
