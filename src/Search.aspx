<%@ Page language="c#" AutoEventWireup="false" Inherits="gbweb.Search" %>
<%@ Register TagPrefix="gb" TagName="Header" Src="Header.ascx" %>
<%@ Register TagPrefix="gb" TagName="Footer" Src="Footer.ascx" %>
<!DOCTYPE html>
<html>
<head>
	<title>Search</title>
	<link rel="stylesheet" type="text/css" href="<%= gbweb.Global.ThemePath %>/styles.css" />
</head>
<body>
	<gb:Header runat="server" ActiveTab="search" />
	<form id="Form1" runat="server">
		<div id="content">
			<table>
				<tr><td>Keyword</td><td><input type="text" name="textKeyWord" size="40" /></td></tr>
				<tr><td>Contains, in</td><td>
					<label><input type="checkbox" name="checkTitle" checked="checked" /> title</label>
					<label><input type="checkbox" name="checkSubtitle" /> subtitle</label>
					<label><input type="checkbox" name="checkDesc" /> description</label></td></tr>
				<tr><td>Exactly, in</td><td>
					<label><input type="checkbox" name="matchTitle" /> title</label>
					<label><input type="checkbox" name="matchSubtitle" /> subtitle</label>
					<label><input type="checkbox" name="matchDesc" /> description</label>
					<label><input type="checkbox" name="matchUniqueID" /> unique ID</label></td></tr>
				<tr><td>Length (minutes)</td><td>from <input type="text" name="textMinLength" size="4" /> to <input type="text" name="textMaxLength" size="4" /></td></tr>
				<tr><td>Channels</td><td><asp:ListBox id="listChannels" runat="server" SelectionMode="Multiple" /></td></tr>
				<tr><td>Genre</td><td><asp:DropDownList id="genreList" runat="server" /></td></tr>
			</table>
			<asp:LinkButton id="hlSubmit" runat="server" CssClass="btn-normal-large"><span>Search</span></asp:LinkButton>
		</div>
	</form>
	<gb:Footer runat="server" />
</body>
</html>
