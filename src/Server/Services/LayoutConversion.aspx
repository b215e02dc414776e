<%@ Page Language="C#" AutoEventWireup="true" Inherits="Server.Services.LayoutConversion" %>
<html>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>
