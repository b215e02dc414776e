<%@ Page Language="C#" AutoEventWireup="true" Inherits="TestEncryption" %>
<html>
<head>
    <title>Test Encryption</title>
</head>
<body>
    <form id="Form1" runat="server">
        <h2><asp:Label ID="Label1" runat="server" Text="Encrypt or decrypt a field with a Pilot.xml key" /></h2>
        <p><asp:Label ID="Info" runat="server" Text="The key is the Pilot.xml entry {module name}_{module set}." /></p>
        <p>
            <asp:Label ID="ModuleName" runat="server" Text="Module name" AssociatedControlID="ModuleNameValue" />
            <asp:TextBox ID="ModuleNameValue" runat="server" OnTextChanged="ModuleNameValue_TextChanged" />
        </p>
        <p>
            <asp:Label ID="ModuleSet" runat="server" Text="Module set" AssociatedControlID="ModuleSetValue" />
            <asp:TextBox ID="ModuleSetValue" runat="server" />
        </p>
        <p>
            <asp:Label ID="ClearText" runat="server" Text="Text" AssociatedControlID="Text2Process" />
            <asp:TextBox ID="Text2Process" runat="server" TextMode="MultiLine" Rows="4" Columns="100" />
        </p>
        <p><asp:CheckBox ID="Encrypt" runat="server" Text="Encrypt (else decrypt)" /></p>
        <input id="Submit" type="submit" value="Process" runat="server" onserverclick="Submit_ServerClick" />
        <p>
            <asp:Label ID="Label2" runat="server" Text="Result" AssociatedControlID="scrambledText" />
            <asp:TextBox ID="scrambledText" runat="server" TextMode="MultiLine" Rows="4" Columns="100" OnTextChanged="scrambledText_TextChanged" />
        </p>
    </form>
</body>
</html>
