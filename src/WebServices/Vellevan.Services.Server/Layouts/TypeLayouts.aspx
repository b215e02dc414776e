<%@ Page Language="C#" AutoEventWireup="true" Inherits="MDSTypeLayouts" %>
<html>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>
