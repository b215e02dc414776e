<%@ Page Language="C#" AutoEventWireup="true" Inherits="GetUserProject" %>
<html>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>
