<%@ Page Language="C#" AutoEventWireup="true" Inherits="GetLayoutCategories" %>
<html>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>
