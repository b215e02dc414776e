<%@ Page Language="C#" AutoEventWireup="true" Inherits="WWWShipping" %>
<html>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>
