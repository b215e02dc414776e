<%@ Page Language="C#" AutoEventWireup="true" Inherits="Server.Tools.CreateGuid" %>
<html>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>
