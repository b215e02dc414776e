<%@ Page Language="C#" AutoEventWireup="true" Inherits="Server.Web.Giftcard" %>
<html>
<head><title>Gift cards</title></head>
<body>
    <form id="form1" runat="server">
        <h2>Redeem a gift card</h2>
        <p>Enter the code of your gift card to see its balance.</p>
        <input type="text" id="code" name="code" maxlength="30" />
    </form>
</body>
</html>
