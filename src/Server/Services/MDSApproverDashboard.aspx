<%@ Page Language="C#" AutoEventWireup="true" Inherits="Server.Services.MDSApproverDashboard" %>
<html>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>
