<%@ Page language="c#" AutoEventWireup="false" Inherits="gbweb.guide" %>
<%@ Register TagPrefix="gb" TagName="Header" Src="Header.ascx" %>
<%@ Register TagPrefix="gb" TagName="Footer" Src="Footer.ascx" %>
<!DOCTYPE html>
<html>
<head>
	<title>Guide</title>
	<link rel="stylesheet" type="text/css" href="<%= gbweb.Global.ThemePath %>/styles.css" />
	<script type="text/javascript" src="public/gbweb.js"></script>
</head>
<body>
	<gb:Header runat="server" ActiveTab="guide" />
	<form id="Form1" runat="server">
		<div id="content">
			<p>
				<b><asp:Label id="viewingDate" runat="server" /></b>
				<asp:DropDownList id="dateJump" runat="server" />
				<asp:DropDownList id="timeJump" runat="server" />
				<asp:LinkButton id="GoButton" runat="server" CssClass="btn-normal-small"><span>Go</span></asp:LinkButton>
				Genre: <asp:DropDownList id="genreList" runat="server" AutoPostBack="true" />
			</p>
			<asp:Table id="guideView" runat="server" CssClass="grid" />
		</div>
	</form>
	<gb:Footer runat="server" />
</body>
</html>
