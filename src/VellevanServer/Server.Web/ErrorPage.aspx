<%@ Page Language="C#" AutoEventWireup="true" Inherits="Server.Web.ErrorPage" %>
<html>
<head>
    <title>Error</title>
</head>
<body>
    <form id="form1" runat="server">
        <asp:Panel ID="Panel_Body" runat="server">
            <asp:Panel ID="Panel_ProblemMessage" runat="server">
                <h2>We're sorry, there was a problem with your request.</h2>
                <p>Please close this window and try again.</p>
            </asp:Panel>
            <asp:Panel ID="Panel_ErrorMessage" runat="server">
            </asp:Panel>
        </asp:Panel>
    </form>
</body>
</html>
