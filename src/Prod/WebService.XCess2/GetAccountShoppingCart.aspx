<%@ Page Language="C#" AutoEventWireup="true" Inherits="GetAccountShoppingCart" %>
<html>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>
