<%@ Page language="c#" AutoEventWireup="false" Inherits="gbweb.Library" %>
<%@ Register TagPrefix="gb" TagName="Header" Src="Header.ascx" %>
<%@ Register TagPrefix="gb" TagName="Footer" Src="Footer.ascx" %>
<!DOCTYPE html>
<html>
<head>
	<title><%= Server.HtmlEncode(Mode) %> Library</title>
	<link rel="stylesheet" type="text/css" href="<%= gbweb.Global.ThemePath %>/styles.css" />
</head>
<body>
	<gb:Header id="header" runat="server" />
	<div id="content">
		<h2><%= Server.HtmlEncode(Mode) %> Library<%= Server.HtmlEncode(DisplayPath) %></h2>
		<table>
			<tr>
				<td valign="top"><asp:Table id="libraryView" runat="server" CssClass="grid" /></td>
				<td id="coverArt" runat="server" valign="top" width="200" height="200">
					<a id="playAlbum" runat="server" class="btn-normal-small"><span>Play Album</span></a>
					<a id="downloadAlbum" runat="server" class="btn-normal-small"><span>Download Album</span></a>
				</td>
			</tr>
		</table>
	</div>
	<gb:Footer runat="server" />
</body>
</html>
