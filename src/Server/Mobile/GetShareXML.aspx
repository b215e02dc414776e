<%@ Page Language="C#" AutoEventWireup="true" Inherits="Server.Mobile.GetShareXML" %>
<html>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>
