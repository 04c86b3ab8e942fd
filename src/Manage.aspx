<%@ Page language="c#" AutoEventWireup="false" Inherits="gbweb.Manage" %>
<%@ Register TagPrefix="gb" TagName="Header" Src="Header.ascx" %>
<%@ Register TagPrefix="gb" TagName="Footer" Src="Footer.ascx" %>
<!DOCTYPE html>
<html>
<head>
	<title>Manage Recordings</title>
	<link rel="stylesheet" type="text/css" href="<%= gbweb.Global.ThemePath %>/styles.css" />
	<script type="text/javascript" src="public/gbweb.js"></script>
</head>
<body>
	<gb:Header runat="server" ActiveTab="manage" />
	<form id="Form1" runat="server">
		<div id="content">
			<p>Show: <asp:CheckBoxList id="recordingTypes" runat="server" RepeatDirection="Horizontal" RepeatLayout="Flow" AutoPostBack="true" /></p>
			<asp:Table id="schedView" runat="server" CssClass="grid" />
		</div>
	</form>
	<gb:Footer runat="server" />
</body>
</html>
