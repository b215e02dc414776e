<%@ Page Language="C#" AutoEventWireup="true" Inherits="Server.Services.MDSWorkInProgress" %>
<html>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>
