<%@ Page Language="C#" AutoEventWireup="true" Inherits="Server.GetProjectByOrderNumber" %>
<html>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>
