<%@ Page Language="C#" AutoEventWireup="true" Inherits="WWWProduct" %>
<html>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>
