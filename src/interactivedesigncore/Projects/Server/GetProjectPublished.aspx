<%@ Page Language="C#" AutoEventWireup="true" Inherits="LandaLin.Core.Web.GetProjectPublished" %>
<html>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>
