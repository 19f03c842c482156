<%@ Page Language="C#" AutoEventWireup="true" Inherits="MagSite2.AdminEditPeru" %>
<!DOCTYPE html PUBLIC "-//W3C//DTD XHTML 1.0 Transitional//EN" "http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd">
<html xmlns="http://www.w3.org/1999/xhtml">
<head>
<meta http-equiv="Content-Type" content="text/html; charset=utf-8" />
<title></title>
</head>
<body>
<form id="form1" runat="server">
<div><asp:Literal ID="LiteralStatus" runat="server" /></div>
<div><asp:TextBox ID="TextBoxEdit" runat="server" TextMode="MultiLine" Rows="12" Columns="80" /></div>
<div><asp:Button ID="ButtonValidate" runat="server" Text="検査" OnClick="ButtonValidate_Click" /></div>
<div><asp:Button ID="ButtonUpdate" runat="server" Text="更新" OnClick="ButtonUpdate_Click" /></div>
</form>
</body>
</html>
