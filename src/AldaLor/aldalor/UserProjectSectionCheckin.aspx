<%@ Page Language="C#" AutoEventWireup="true" Inherits="UserProjectSectionCheckin" %>
<html>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>
