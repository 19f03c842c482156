<%@ Page Language="C#" AutoEventWireup="true" ValidateRequest="false" Inherits="MagSite.AdminEditDef" %>
<!DOCTYPE html PUBLIC "-//W3C//DTD XHTML 1.0 Transitional//EN" "http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd">
<html xmlns="http://www.w3.org/1999/xhtml">
<head>
<meta http-equiv="Content-Type" content="text/html; charset=utf-8" />
<title></title>
<link rel="stylesheet" type="text/css" href="<%= CssUrl %>" />
</head>
<body>
<form id="Form1" runat="server">
<div><asp:Label ID="LabelKeyword" runat="server" /></div>
<div><asp:TextBox ID="TextBoxTitle" runat="server" /></div>
<div><asp:Label ID="LabelAlterTitle" runat="server" /></div>
<div><asp:TextBox ID="TextBoxAdminstratorName" runat="server" /></div>
<div><asp:Label ID="LabelAlterAdminstratorName" runat="server" /></div>
<div><asp:TextBox ID="TextBoxAdminstratorMailAddress" runat="server" /></div>
<div><asp:Label ID="LabelAlterAdminstratorMailAddress" runat="server" /></div>
<div><asp:TextBox ID="TextBoxSmtpServerHostName" runat="server" /></div>
<div><asp:Label ID="LabelAlterSmtpServerHostName" runat="server" /></div>
<div><asp:TextBox ID="TextBoxSmtpServerPortNumber" runat="server" /></div>
<div><asp:Label ID="LabelAlterSmtpServerPortNumber" runat="server" /></div>
<div><asp:TextBox ID="TextBoxSmtpServerUserId" runat="server" /></div>
<div><asp:Label ID="LabelAlterSmtpServerUserId" runat="server" /></div>
<div><asp:TextBox ID="TextBoxSmtpServerUserPassword" runat="server" /></div>
<div><asp:Label ID="LabelAlterSmtpServerUserPassword" runat="server" /></div>
<div><asp:TextBox ID="TextBoxPopServerHostName" runat="server" /></div>
<div><asp:Label ID="LabelAlterPopServerHostName" runat="server" /></div>
<div><asp:TextBox ID="TextBoxPopServerPortNumber" runat="server" /></div>
<div><asp:Label ID="LabelAlterPopServerPortNumber" runat="server" /></div>
<div><asp:TextBox ID="TextBoxPopServerUserId" runat="server" /></div>
<div><asp:Label ID="LabelAlterPopServerUserId" runat="server" /></div>
<div><asp:TextBox ID="TextBoxPopServerUserPassword" runat="server" /></div>
<div><asp:Label ID="LabelAlterPopServerUserPassword" runat="server" /></div>
<div><asp:CheckBox ID="CheckBoxHeaderTextType" runat="server" /></div>
<div><asp:TextBox ID="TextBoxHeadText" runat="server" TextMode="MultiLine" Rows="12" Columns="80" /></div>
<div><asp:Label ID="LabelAlterHeadText" runat="server" /></div>
<div><asp:CheckBox ID="CheckboxFootTextType" runat="server" /></div>
<div><asp:TextBox ID="TextBoxFootText" runat="server" TextMode="MultiLine" Rows="12" Columns="80" /></div>
<div><asp:Label ID="LabelAlterFootText" runat="server" /></div>
<div><asp:TextBox ID="TextBoxSystemMessageTitle" runat="server" /></div>
<div><asp:Label ID="LabelAlterSystemMessageTitle" runat="server" /></div>
<div><asp:TextBox ID="TextBoxNewContentsTitle" runat="server" /></div>
<div><asp:Label ID="LabelAlterNewContentsTitle" runat="server" /></div>
<div><asp:TextBox ID="TextBoxTopContentsTitle" runat="server" /></div>
<div><asp:Label ID="LabelAlterTopContentsTitle" runat="server" /></div>
<div><asp:TextBox ID="TextBoxTopKeywordsTitle" runat="server" /></div>
<div><asp:Label ID="LabelAlterTopKeywordsTitle" runat="server" /></div>
<div><asp:TextBox ID="TextBoxChildKeywordsTitle" runat="server" /></div>
<div><asp:Label ID="LabelAlterChildKeywordsTitle" runat="server" /></div>
<div><asp:TextBox ID="TextBoxContentsListTitle" runat="server" /></div>
<div><asp:Label ID="LabelAlterContentsListTitle" runat="server" /></div>
<div><asp:TextBox ID="TextBoxLinkTitle" runat="server" /></div>
<div><asp:Label ID="LabelAlterLinkTitle" runat="server" /></div>
<div><asp:TextBox ID="TextBoxTitlePictureURI" runat="server" /></div>
<div><asp:Label ID="LabelAlterTitlePictureURI" runat="server" /></div>
<div><asp:TextBox ID="TextBoxStyleSheetURI" runat="server" /></div>
<div><asp:Label ID="LabelAlterStyleSheetURI" runat="server" /></div>
<div><asp:TextBox ID="TextBoxAutoReportMailAddress" runat="server" /></div>
<div><asp:Label ID="LabelAlterAutoReportMailAddress" runat="server" /></div>
<asp:Panel ID="PanelPeruMenu" runat="server">
<div><asp:Label ID="LabelPeruName" runat="server" /></div>
<div><asp:TextBox ID="TextBoxPeruAssociateID" runat="server" /></div>
<div><asp:Label ID="LabelAlterPeruAssociateID" runat="server" /></div>
</asp:Panel>
<div><asp:TextBox ID="TextBoxValueCommerceSiteId" runat="server" /></div>
<div><asp:Label ID="LabelValueCommerceSiteId" runat="server" /></div>
<div><asp:TextBox ID="TextBoxValueCommerceToken" runat="server" /></div>
<div><asp:Label ID="LabelValueCommerceToken" runat="server" /></div>
<div><asp:TextBox ID="TextBoxGoogleAdSenseID" runat="server" /></div>
<div><asp:Label ID="LabelGoogleAdSenseID" runat="server" /></div>
<div><asp:TextBox ID="TextBoxGoogleAdSenseSlot" runat="server" /></div>
<div><asp:Label ID="LabelGoogleAdSenseSlot" runat="server" /></div>
<div><asp:TextBox ID="TextBoxGamerTag" runat="server" /></div>
<div><asp:Label ID="LabelGamerTag" runat="server" /></div>
<div><asp:TextBox ID="TextBoxGoogleMapsKey" runat="server" /></div>
<div><asp:Label ID="LabelGoogleMapsKey" runat="server" /></div>
<div><asp:TextBox ID="TextBoxShortKeyword" runat="server" /></div>
<div><asp:CheckBox ID="CheckBoxHideHyosi" runat="server" /></div>
<div><asp:Button ID="ButtonSubmit" runat="server" Text="保存" OnClick="ButtonSubmit_Click" /></div>
</form>
</body>
</html>
