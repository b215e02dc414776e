<%@ Page Language="C#" AutoEventWireup="true" Inherits="Product" %>
<html>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>
