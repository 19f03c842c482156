<%@ Page Language="C#" AutoEventWireup="true" Inherits="MagSite2.AdminRemoveBook" %>
<!DOCTYPE html PUBLIC "-//W3C//DTD XHTML 1.0 Transitional//EN" "http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd">
<html xmlns="http://www.w3.org/1999/xhtml">
<head>
<meta http-equiv="Content-Type" content="text/html; charset=utf-8" />
<title></title>
<link rel="stylesheet" type="text/css" href="<%= CssUrl %>" />
</head>
<body>
<form id="form1" runat="server">
<div><asp:DropDownList ID="DropDownListSelectYear" runat="server" AutoPostBack="true" OnSelectedIndexChanged="DropDownListSelectYear_SelectedIndexChanged" /></div>
<div><asp:ListBox ID="ListBoxItems" runat="server" Rows="5" /></div>
<div><asp:Button ID="ButtonRemove" runat="server" Text="削除" OnClick="ButtonRemove_Click" /></div>
<div><asp:Button ID="ButtonCancel" runat="server" Text="キャンセル" OnClick="ButtonCancel_Click" /></div>
<div><asp:Label ID="LabelMessage" runat="server" /></div>
</form>
</body>
</html>
