<%@ Page Language="C#" AutoEventWireup="true" Inherits="Server.GetNextProjectForRender" %>
<html>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>
