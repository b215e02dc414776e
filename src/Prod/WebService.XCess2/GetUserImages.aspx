<%@ Page Language="C#" AutoEventWireup="true" Inherits="GetUserImages" %>
<html>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>
