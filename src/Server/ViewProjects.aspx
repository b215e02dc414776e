<%@ Page Language="C#" AutoEventWireup="true" Inherits="ViewProjects" %>
<html>
<head><title>Projects</title></head>
<body>
    <form id="Form1" runat="server">
        <asp:Label ID="Label1" runat="server" Text="Your projects" />
        <asp:DataGrid ID="userProjects" runat="server" OnItemCommand="userProjects_Command"
            OnSelectedIndexChanged="userProjects_SelectedIndexChanged" />
    </form>
</body>
</html>
