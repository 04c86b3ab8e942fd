<%@ Page language="c#" AutoEventWireup="false" Inherits="gbweb.Credits" %>
<!DOCTYPE html>
<html>
<head>
	<title>Credits</title>
	<link rel="stylesheet" type="text/css" href="<%= gbweb.Global.ThemePath %>/styles.css" />
	<script type="text/javascript" src="public/gbweb.js"></script>
</head>
<body>
	<div id="content">
		<h2><asp:Label id="showTitle" runat="server" /></h2>
		<p><i><asp:Label id="showSubTitle" runat="server" /></i></p>
		<p><asp:Label id="showStartDate" runat="server" />, <asp:Label id="showTimes" runat="server" />, channel <asp:Label id="showChannel" runat="server" /></p>
		<asp:Table id="ShowDescTable" runat="server" />
		<asp:Table id="CreditsTable" runat="server" CssClass="grid" />
	</div>
</body>
</html>
