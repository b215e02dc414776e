<%@ Page Language="C#" AutoEventWireup="true" Inherits="Server.Services.Themes.PublishThemes" %>
<html>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>
