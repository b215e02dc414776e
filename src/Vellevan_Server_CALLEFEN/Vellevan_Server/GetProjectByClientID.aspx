<%@ Page Language="C#" AutoEventWireup="true" Inherits="Server.GetProjectByClientID" %>
<html>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>
