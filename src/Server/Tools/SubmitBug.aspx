<%@ Page Language="C#" AutoEventWireup="true" Inherits="Server.Tools.SubmitBug" %>
<html>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>
