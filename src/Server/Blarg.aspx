<%@ Page Language="C#" AutoEventWireup="true" Inherits="Server.Blarg" %>
<html>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>
