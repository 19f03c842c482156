<%@ Page Language="C#" AutoEventWireup="true" Inherits="MagSite2.AdminAddBook" %>
<!DOCTYPE html PUBLIC "-//W3C//DTD XHTML 1.0 Transitional//EN" "http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd">
<html xmlns="http://www.w3.org/1999/xhtml">
<head>
<meta http-equiv="Content-Type" content="text/html; charset=utf-8" />
<title></title>
<link rel="stylesheet" type="text/css" href="<%= CssUrl %>" />
</head>
<body>
<form id="form1" runat="server">
<div><asp:TextBox ID="TextBoxAsin" runat="server" /></div>
<div><asp:TextBox ID="TextBoxComment" runat="server" /></div>
<div><asp:Button ID="ButtonConfirm" runat="server" Text="確認" OnClick="ButtonConfirm_Click" /></div>
<div><asp:Button ID="ButtonAdd" runat="server" Text="追加" OnClick="ButtonAdd_Click" /></div>
<div><asp:Label ID="LabelData" runat="server" /></div>
</form>
</body>
</html>
