<%@ Page Language="C#" AutoEventWireup="true" ValidateRequest="false" Inherits="MagSite.toauthor" %>
<!DOCTYPE html PUBLIC "-//W3C//DTD XHTML 1.0 Transitional//EN" "http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd">
<html xmlns="http://www.w3.org/1999/xhtml">
<head>
<meta http-equiv="Content-Type" content="text/html; charset=utf-8" />
<title>作者へのメッセージ</title>
<link rel="stylesheet" type="text/css" href="<%= CssUrl %>" />
</head>
<body>
<form id="Form1" runat="server">
<h1>作者へのメッセージ</h1>
<p><asp:Label ID="LabelMessage" runat="server" /></p>
<p><asp:Label ID="LabelAbout" runat="server" /></p>
<p>宛先: <asp:Label ID="LabelAuthorName" runat="server" /></p>
<div>お名前: <asp:TextBox ID="TextBoxA01" runat="server" /></div>
<div>メールアドレス: <asp:TextBox ID="TextBoxA02" runat="server" /></div>
<div><asp:TextBox ID="TextBoxA03" runat="server" TextMode="MultiLine" Rows="10" Columns="60" /></div>
<div><asp:TextBox ID="TextBoxID" runat="server" style="display:none" /></div>
<div><asp:Button ID="ButtonB01" runat="server" Text="送信" OnClick="ButtonSend_Click" /></div>
</form>
</body>
</html>
