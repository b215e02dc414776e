<%@ Page Language="C#" AutoEventWireup="true" Inherits="Server.Web.OrderConfirmation" %>
<html>
<head><title>Order confirmation</title>
<script type="text/javascript">
<asp:Literal ID="orderRevenue" runat="server" />
<asp:Literal ID="isFirstOrderForCustomer" runat="server" />
</script>
</head>
<body id="Body" runat="server">
    <asp:Panel ID="Panel_ThankYou" runat="server"><h2>Thank you for your order</h2></asp:Panel>
    <p>Order number: <asp:Label ID="Label_TrackingNumber" runat="server" /></p>
    <h3>Bill to</h3>
    <asp:Panel ID="Panel_BillToValue" runat="server" />
    <asp:Panel ID="Panel_PaymentMethod" runat="server"><asp:Label ID="Label6" runat="server" Text="Payment method" /></asp:Panel>
    <asp:Panel ID="Panel_CCInfo" runat="server" />
    <p><asp:Label ID="Label_CartItemsColumn" runat="server" Text="Items" /> <asp:Label ID="Label_QuantityColumn" runat="server" Text="Quantity" />
        <asp:Label ID="Label_ItemTotalColumn" runat="server" Text="Item total" /></p>
    <asp:Label ID="Label_Recipients" runat="server" />
    <table>
        <tr><td><asp:Label ID="Label7" runat="server" Text="Subtotal" /></td><td><asp:Label ID="Label_TotalSub" runat="server" /></td></tr>
        <tr><td><asp:Label ID="Label8" runat="server" Text="Shipping" /></td><td><asp:Label ID="Label_TotalShipping" runat="server" /></td></tr>
        <tr><td>Discount</td><td><asp:Label ID="Label_CouponDiscount" runat="server" /></td></tr>
        <tr><td><asp:Label ID="Label_Tax" runat="server" Text="Tax" /></td><td><asp:Label ID="Label_TotalTax" runat="server" /></td></tr>
        <tr><td>Gift cards</td><td><asp:Label ID="Label_Giftcards" runat="server" /></td></tr>
        <tr><td><asp:Label ID="Label9" runat="server" Text="Total" /></td><td><asp:Label ID="Label_TotalOrder" runat="server" /></td></tr>
    </table>
    <p><asp:Label ID="Label_UpTo20" runat="server" Text="Up to 20 pages" /> <asp:Label ID="Label_AdditionalPages" runat="server" Text="Additional pages" />
        <asp:Label ID="Label_ClothBoundAlbum" runat="server" Text="Cloth bound album" /></p>
    <asp:HyperLink ID="HyperLink1" runat="server" Text="Back to your account" />
</body>
</html>
