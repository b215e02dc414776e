<%@ Page Language="C#" AutoEventWireup="true" Inherits="LandaLin.Core.RemoveAccountShoppingCartItem" %>
<html>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>
