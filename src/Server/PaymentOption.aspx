<%@ Page Language="C#" AutoEventWireup="true" Inherits="Server.Web.PaymentOption" %>
<html>
<head runat="server"><title>Payment option</title></head>
<body>
    <form id="PaymentForm" runat="server">
        <h2>Credit card</h2>
        <input type="text" id="cardNumber" runat="server" maxlength="19" />
        <select id="expiresMonth" runat="server"><option value="01">01</option><option value="02">02</option><option value="03">03</option><option value="04">04</option><option value="05">05</option><option value="06">06</option><option value="07">07</option><option value="08">08</option><option value="09">09</option><option value="10">10</option><option value="11">11</option><option value="12">12</option></select>
        <select id="expiresYear" runat="server"></select>
        <div id="btnOKDiv" runat="server"><img id="btnOK" runat="server" src="images/ok.jpg" alt="OK" /></div>
        <div id="btnBackDiv" runat="server"><img id="btnBack" runat="server" src="images/back.jpg" alt="Back" /></div>
        <div id="cardDisclaimerDiv" runat="server"><span id="cardDisclaimer" runat="server">Your card is charged when your order ships.</span></div>
    </form>
</body>
</html>
