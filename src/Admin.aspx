<%@ Page language="c#" AutoEventWireup="false" Inherits="gbweb.Admin" %>
<%@ Register TagPrefix="gb" TagName="Header" Src="Header.ascx" %>
<%@ Register TagPrefix="gb" TagName="Footer" Src="Footer.ascx" %>
<!DOCTYPE html>
<html>
<head>
	<title>Admin</title>
	<link rel="stylesheet" type="text/css" href="<%= gbweb.Global.ThemePath %>/styles.css" />
</head>
<body>
	<gb:Header runat="server" ActiveTab="admin" />
	<form id="Form1" runat="server">
		<div id="content">
			<table>
				<tr><td colspan="2"><b>Guide</b></td></tr>
				<tr><td>Minutes shown</td><td><input id="txtMinuteSpan" type="text" runat="server" size="5" /></td></tr>
				<tr><td>Minutes between time marks</td><td><input id="txtMinuteInterval" type="text" runat="server" size="5" /></td></tr>
				<tr><td>Minutes per column</td><td><input id="txtMinuteSlice" type="text" runat="server" size="5" /></td></tr>
				<tr><td>Channels between time lines</td><td><input id="txtTimelineRepeat" type="text" runat="server" size="5" /></td></tr>
				<tr><td>Theme</td><td><asp:DropDownList id="dropdownThemes" runat="server" /></td></tr>
				<tr><td>Recording quality</td><td><asp:DropDownList id="dropdownRecordingQuality" runat="server">
					<asp:ListItem>High</asp:ListItem><asp:ListItem>Medium</asp:ListItem><asp:ListItem>Low</asp:ListItem>
					<asp:ListItem>Custom1</asp:ListItem><asp:ListItem>Custom2</asp:ListItem>
				</asp:DropDownList></td></tr>
				<tr><td colspan="2"><b>Programme details</b></td></tr>
				<tr><td colspan="2">
					<asp:CheckBox id="showSubtitle" runat="server" Text="Subtitle" />
					<asp:CheckBox id="showDescription" runat="server" Text="Description" />
					<asp:CheckBox id="showIMDB" runat="server" Text="IMDB link" />
					<asp:CheckBox id="showNetflix" runat="server" Text="Netflix link" /></td></tr>
				<tr><td>Genres</td><td><asp:RadioButtonList id="showGenre" runat="server" RepeatDirection="Horizontal" RepeatLayout="Flow">
					<asp:ListItem Value="noGenre">None</asp:ListItem>
					<asp:ListItem Value="singleGenre">First</asp:ListItem>
					<asp:ListItem Value="allGenre">All</asp:ListItem>
				</asp:RadioButtonList></td></tr>
				<tr><td colspan="2">
					<asp:CheckBox id="showRating" runat="server" Text="Rating" />
					<span id="spanZapEPG" runat="server">(listings with ratings found)</span></td></tr>
				<tr><td colspan="2">
					<asp:CheckBox id="showRepeat" runat="server" Text="Repeat" />
					<asp:CheckBox id="showCredits" runat="server" Text="Credits" />
					<asp:CheckBox id="showAirDate" runat="server" Text="Air date, release year" />
					<asp:CheckBox id="showStarRating" runat="server" Text="Star rating" />
					<span id="spanZapTools" runat="server">(zap database found)</span></td></tr>
				<tr><td colspan="2"><b>Channel icons</b></td></tr>
				<tr><td colspan="2"><asp:CheckBox id="UseChannelIcons" runat="server" Text="Show channel icons" /></td></tr>
				<tr><td>Icon size</td><td>height <input id="txtChnlIconH" type="text" runat="server" size="4" /> width <input id="txtChnlIconW" type="text" runat="server" size="4" />
					<asp:LinkButton id="sizeDefault" runat="server" CssClass="btn-normal-small"><span>Default size</span></asp:LinkButton></td></tr>
				<tr><td colspan="2"><b>Downloads</b></td></tr>
				<tr><td>Playlist extension</td><td><input id="playlistExtension" type="text" runat="server" size="5" /></td></tr>
				<tr><td colspan="2"><b>Automatic login</b></td></tr>
				<tr><td>Networks</td><td><asp:TextBox id="txtAutologinList" runat="server" Columns="70" />
					<asp:LinkButton id="hlAutologinInternal" runat="server" CssClass="btn-normal-small"><span>Internal</span></asp:LinkButton>
					<asp:LinkButton id="hlAutologinNone" runat="server" CssClass="btn-normal-small"><span>None</span></asp:LinkButton><br />
					<asp:Label id="lblAutologinWarning" runat="server" CssClass="error" /></td></tr>
			</table>
			<asp:LinkButton id="hlSubmit" runat="server" CssClass="btn-normal-large"><span>Save</span></asp:LinkButton>
		</div>
	</form>
	<gb:Footer runat="server" />
</body>
</html>
