<%@ Page language="c#" AutoEventWireup="false" Inherits="gbweb.ColorCoding" %>
<%@ Register TagPrefix="gb" TagName="Header" Src="Header.ascx" %>
<%@ Register TagPrefix="gb" TagName="Footer" Src="Footer.ascx" %>
<!DOCTYPE html>
<html>
<head>
	<title>Color Coding</title>
	<link rel="stylesheet" type="text/css" href="<%= gbweb.Global.ThemePath %>/styles.css" />
</head>
<body>
	<gb:Header runat="server" ActiveTab="colorcoding" />
	<div id="content">
		<table class="legend">
			<tr><td class="listing">Not scheduled</td></tr>
			<tr><td class="listingr pending">Pending</td></tr>
			<tr><td class="listingr inprogress">In progress</td></tr>
			<tr><td class="listingr available">Available</td></tr>
			<tr><td class="listingr failed">Failed</td></tr>
			<tr><td class="listingr conflict">Conflict</td></tr>
			<tr><td class="listingr recorded">Recorded, reoccurring</td></tr>
			<tr><td class="listingr deleted">Deleted</td></tr>
		</table>
	</div>
	<gb:Footer runat="server" />
</body>
</html>
