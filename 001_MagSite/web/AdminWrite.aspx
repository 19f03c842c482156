<%@ Page Language="C#" AutoEventWireup="true" ValidateRequest="false" Inherits="MagSite.AdminWrite" %>
<!DOCTYPE html PUBLIC "-//W3C//DTD XHTML 1.0 Transitional//EN" "http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd">
<html xmlns="http://www.w3.org/1999/xhtml">
<head>
<meta http-equiv="Content-Type" content="text/html; charset=utf-8" />
<title></title>
<link rel="stylesheet" type="text/css" href="<%= CssUrl %>" />
<% if (GoogleMapsKey.Length > 0 && GoogleMapsKey != "*") { %><script type="text/javascript" src="https://maps.googleapis.com/maps/api/js?key=<%= GoogleMapsKey %>"></script><% } %>
<script type="text/javascript">
// page: the page number to show, kind: "Peru" (Amazon) or "ValueCommerce"
function searchNav(page, kind) {
  var box = document.getElementById(kind == "Peru" ? "TextBoxCurrentSearchPage" : "TextBoxValueCommerceSeachPage");
  box.value = page;
  document.getElementById(kind == "Peru" ? "ButtonPeruSearchContinue" : "ButtonValueCommerceSearchContinue").click();
}
// kind "asin"/"asinr": adds a MagML line to the body; "isbn"/"vc": fills the first empty product box
function insertAsin(kind, code) {
  if (kind == "asin" || kind == "asinr") {
    var body = document.getElementById("TextBoxBody");
    if (body.value.length > 0 && body.value.charAt(body.value.length - 1) != "\n") body.value += "\n";
    body.value += "$$" + kind + " " + code + "\n";
    return;
  }
  for (var i = 1; i <= 16; i++) {
    var box = document.getElementById("PeruAsin" + i);
    if (box.value == "") { box.value = code; return; }
  }
}
</script>
</head>
<body>
<form id="Form1" runat="server" enctype="multipart/form-data">
<div><asp:Label ID="LabelPreview" runat="server" /></div>
<div><asp:Label ID="LabelKeyword" runat="server" /></div>
<div><asp:TextBox ID="TextBoxYear" runat="server" /></div>
<div><asp:TextBox ID="TextBoxMonth" runat="server" /></div>
<div><asp:TextBox ID="TextBoxDay" runat="server" /></div>
<div><asp:TextBox ID="TextBoxHour" runat="server" /></div>
<div><asp:TextBox ID="TextBoxMinute" runat="server" /></div>
<div><asp:TextBox ID="TextBoxSecond" runat="server" /></div>
<div><asp:TextBox ID="TextBoxTitle" runat="server" /></div>
<div><asp:DropDownList ID="DropDownListBodyType" runat="server"><asp:ListItem Value="PlaneText">PlaneText</asp:ListItem><asp:ListItem Value="MagML">MagML</asp:ListItem><asp:ListItem Value="XHTML">XHTML</asp:ListItem></asp:DropDownList></div>
<div><asp:Button ID="ButtonPreview2" runat="server" Text="確認" OnClick="ButtonPreview2_Click" /></div>
<div><asp:Button ID="ButtonFixParams" runat="server" Text="パラメータ修正" OnClick="ButtonFixParams_Click" /></div>
<div><asp:Button ID="ButtonToXhtml" runat="server" Text="XHTMLに変換" OnClick="ButtonToXhtml_Click" /></div>
<div><asp:Button ID="ButtonSaveDraft" runat="server" Text="下書き保存" OnClick="ButtonSaveDraft_Click" /></div>
<div><asp:Button ID="ButtonDispose" runat="server" Text="破棄" OnClick="ButtonDispose_Click" /></div>
<div><asp:TextBox ID="TextBoxBody" runat="server" TextMode="MultiLine" Rows="12" Columns="80" /></div>
<div><asp:Button ID="ButtonPreview" runat="server" Text="確認" OnClick="ButtonPreview_Click" /></div>
<div><asp:Button ID="ButtonWrite" runat="server" Text="書き込み" OnClick="ButtonWrite_Click" /></div>
<div><asp:Label ID="LabelSupplyMessage" runat="server" /></div>
<asp:Panel ID="PanelValueCommerceSeach" runat="server">
<div><asp:DropDownList ID="DropDownListValueCommerce" runat="server" /></div>
<div><asp:TextBox ID="TextBoxValueCommerceSeach" runat="server" /></div>
<div><asp:Button ID="ButtonValueCommerceSeach" runat="server" Text="検索" OnClick="ButtonValueCommerceSeach_Click" /></div>
<div><asp:TextBox ID="TextBoxValueCommerceSeachPage" runat="server" /></div>
<div><asp:Button ID="ButtonValueCommerceSearchContinue" runat="server" Text="続き" OnClick="ButtonValueCommerceSearchContinue_Click" /></div>
</asp:Panel>
<asp:Panel ID="AmazonSerach" runat="server">
<div><asp:DropDownList ID="DropDownListPeruSearchIndex" runat="server" /></div>
<div><asp:TextBox ID="TextBoxPeruSearchKeyword" runat="server" /></div>
<div><asp:Button ID="ButtonPeruSearchKW" runat="server" Text="検索" OnClick="ButtonPeruSearchKW_Click" /></div>
<div><asp:TextBox ID="TextBoxCurrentSearchPage" runat="server" /></div>
<div><asp:Button ID="ButtonPeruSearchContinue" runat="server" Text="続き" OnClick="ButtonPeruSearchContinue_Click" /></div>
</asp:Panel>
<div><asp:TextBox ID="TextBoxFileTitle" runat="server" /></div>
<div><input type="file" id="FileUpload" runat="server" /></div>
<div><asp:Button ID="ButtonSendFile" runat="server" Text="送信" OnClick="ButtonSendFile_Click" /></div>
<div><asp:ListBox ID="ListBoxFiles" runat="server" Rows="5" /></div>
<div><asp:Button ID="ButtonFileDelete" runat="server" Text="削除" OnClick="ButtonFileDelete_Click" /></div>
<div><asp:TextBox ID="TextBoxFileNewName" runat="server" /></div>
<div><asp:Button ID="ButtonChangeNameOfFile" runat="server" Text="名前変更" OnClick="ButtonChangeNameOfFile_Click" /></div>
<asp:Panel ID="PanelPeruMenu" runat="server">
<div><asp:Label ID="LabelPeruMenu" runat="server" /></div>
<div><asp:Label ID="LabelPeruCode1" runat="server" /></div>
<div><asp:TextBox ID="PeruAsin1" runat="server" /></div>
<div><asp:Label ID="LabelPeruCode2" runat="server" /></div>
<div><asp:TextBox ID="PeruAsin2" runat="server" /></div>
<div><asp:Label ID="LabelPeruCode3" runat="server" /></div>
<div><asp:TextBox ID="PeruAsin3" runat="server" /></div>
<div><asp:Label ID="LabelPeruCode4" runat="server" /></div>
<div><asp:TextBox ID="PeruAsin4" runat="server" /></div>
<div><asp:Label ID="LabelPeruCode5" runat="server" /></div>
<div><asp:TextBox ID="PeruAsin5" runat="server" /></div>
<div><asp:Label ID="LabelPeruCode6" runat="server" /></div>
<div><asp:TextBox ID="PeruAsin6" runat="server" /></div>
<div><asp:Label ID="LabelPeruCode7" runat="server" /></div>
<div><asp:TextBox ID="PeruAsin7" runat="server" /></div>
<div><asp:Label ID="LabelPeruCode8" runat="server" /></div>
<div><asp:TextBox ID="PeruAsin8" runat="server" /></div>
<div><asp:Label ID="LabelPeruCode9" runat="server" /></div>
<div><asp:TextBox ID="PeruAsin9" runat="server" /></div>
<div><asp:Label ID="LabelPeruCode10" runat="server" /></div>
<div><asp:TextBox ID="PeruAsin10" runat="server" /></div>
<div><asp:Label ID="LabelPeruCode11" runat="server" /></div>
<div><asp:TextBox ID="PeruAsin11" runat="server" /></div>
<div><asp:Label ID="LabelPeruCode12" runat="server" /></div>
<div><asp:TextBox ID="PeruAsin12" runat="server" /></div>
<div><asp:Label ID="LabelPeruCode13" runat="server" /></div>
<div><asp:TextBox ID="PeruAsin13" runat="server" /></div>
<div><asp:Label ID="LabelPeruCode14" runat="server" /></div>
<div><asp:TextBox ID="PeruAsin14" runat="server" /></div>
<div><asp:Label ID="LabelPeruCode15" runat="server" /></div>
<div><asp:TextBox ID="PeruAsin15" runat="server" /></div>
<div><asp:Label ID="LabelPeruCode16" runat="server" /></div>
<div><asp:TextBox ID="PeruAsin16" runat="server" /></div>
</asp:Panel>
<div><asp:TextBox ID="TextBoxWaitingTrackBacks" runat="server" TextMode="MultiLine" Rows="12" Columns="80" /></div>
<div><asp:ListBox ID="ListboxPendingTrackBacks" runat="server" Rows="5" /></div>
<div><asp:Button ID="ButtonDeletePendingTrackBack" runat="server" Text="削除" OnClick="ButtonDeletePendingTrackBack_Click" /></div>
<div><asp:Button ID="ButtonResendPendingTrackBack" runat="server" Text="再送" OnClick="ButtonResendPendingTrackBack_Click" /></div>
<div><asp:ListBox ID="ListboxAlreadySentTrackBacks" runat="server" Rows="5" /></div>
</form>
</body>
</html>
