<%@ Page Language="C#" AutoEventWireup="true" Inherits="GetUserProjectStorePricing" %>
<html>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>
