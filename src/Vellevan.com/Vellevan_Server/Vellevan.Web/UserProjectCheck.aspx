<%@ Page Language="C#" AutoEventWireup="true" Inherits="UserProjectCheck" %>
<html>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>
