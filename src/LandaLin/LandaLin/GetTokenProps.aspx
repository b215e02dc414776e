<%@ Page Language="C#" AutoEventWireup="true" Inherits="LandaLin.Core.GetTokenProps" %>
<html>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>
