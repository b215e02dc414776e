<%@ Page Language="C#" AutoEventWireup="true" Inherits="ViewImages" %>
<html>
<head><title>Project images</title></head>
<body>
    <form id="form1" runat="server">
        <asp:Panel ID="pnlThumbs" runat="server" />
        <asp:Image ID="imgMain" runat="server" />
    </form>
</body>
</html>
