<%@ Page Language="C#" AutoEventWireup="true" Inherits="CreateUnverifiedAccount" %>
<html>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>
