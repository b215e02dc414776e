namespace LandaLin.Core {
    using Logger;
    using System;
    using System.Data;
    using System.Drawing.Drawing2D;
    using System.IO;
    using System.Web;
    using System.Web.Security;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;
    using System.Web.UI.WebControls.WebParts;
    using System.Data.SqlClient;
#if USE_SQLMETAL
    using LandaLin.Core.DBContext;
#endif
    using System.Web.UI.WebControls.WebParts;

    public partial class GetTokenProps : System.Web.UI.Page {
        protected System.Web.UI.HtmlControls.HtmlForm form1;

        protected void Page_Load(object sender, EventArgs e) {
            string result = "<ServiceResult><Result>" + ((int)ReturnCodes.GENERIC_ERROR).ToString() + "</Result></ServiceResult>";
            if (Request["token"] != null) {
                try {
                    string token = Request["token"];
                    AccountToken accountToken = Objects.Account.GetDecryptedToken(token);
                    if (accountToken != null) {
                        Objects.Account account = new Objects.Account();
                        if (account.GetAccountByID(System.Guid.Parse(accountToken.token.accountID).ToString("N"))) {
                            accountToken.token.firstName = account.FirstName;
                            accountToken.token.lastName = account.LastName;
                            accountToken.token.email = account.EmailAddress;
                        }
                        System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(AccountToken));
                        MemoryStream ms = new MemoryStream();
                        System.Xml.XmlTextWriter xw = new System.Xml.XmlTextWriter(ms, System.Text.Encoding.UTF8);
                        xw.Namespaces = true;
                        serializer.Serialize(xw, accountToken);
                        xw.Close();
                        ms.Close();
                        string tokenStr = System.Text.Encoding.UTF8.GetString(ms.GetBuffer());
                        //Indexof 60 is the ASCII Code for <
                        tokenStr = tokenStr.Substring(tokenStr.IndexOf('<'));
                        //Indexof 62 is the ASCII Code for >
                        result = tokenStr.Substring(0, tokenStr.LastIndexOf('>') + 1);
                    }
                }
                catch (Exception ex) {
                    result = "<ServiceResult><Result>" + ((int)ReturnCodes.GENERIC_ERROR).ToString() + "</Result><error>Bad Token (" + System.Security.SecurityElement.Escape(ex.Message) + ") </error></ServiceResult>";
                }
                finally {
                    Response.Clear();
                    Response.ContentType = "text/xml";
                    Response.Write(result);
                    Response.End();
                }
            }
        }
    }
}
