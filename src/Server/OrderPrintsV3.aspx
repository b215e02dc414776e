<%@ Page Language="C#" AutoEventWireup="true" Inherits="Server.Web.OrderPrints" %>
<html>
<head id="Head1" runat="server"><title>Order prints</title>
<script type="text/javascript">
<asp:Literal ID="thumbnailURL" runat="server" />
<asp:Literal ID="projectStyle" runat="server" />
<asp:Literal ID="picabucksBalance" runat="server" />
<asp:Literal ID="orderOptions" runat="server" />
<asp:Literal ID="projectPages" runat="server" />
<asp:Literal ID="projectPagesXML" runat="server" />
<asp:Literal ID="defaultCover" runat="server" />
<asp:Literal ID="recipients" runat="server" />
</script>
</head>
<body>
    <h2 id="Label1" runat="server">Order prints</h2>
</body>
</html>
