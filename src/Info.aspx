<%@ Page language="c#" AutoEventWireup="false" Inherits="gbweb.Info" %>
<%@ Register TagPrefix="gb" TagName="Header" Src="Header.ascx" %>
<%@ Register TagPrefix="gb" TagName="Footer" Src="Footer.ascx" %>
<!DOCTYPE html>
<html>
<head>
	<title>Info</title>
	<link rel="stylesheet" type="text/css" href="<%= gbweb.Global.ThemePath %>/styles.css" />
</head>
<body>
	<gb:Header runat="server" ActiveTab="info" />
	<div id="content">
		<h3>Recordings disk</h3>
		<p><asp:Label id="lblRecordingStats" runat="server" /><br />
		<img id="imgRecordingUsedSystem" runat="server" src="public/t.gif" height="14" class="barSystem" alt="" /><img id="imgRecordingUsedGBPVR" runat="server" src="public/t.gif" height="14" class="barUsed" alt="" /><img id="imgRecordingFree" runat="server" src="public/t.gif" height="14" class="barFree" alt="" /></p>
		<h3>Live TV disk</h3>
		<p><asp:Label id="lblBufferStats" runat="server" /><br />
		<img id="imgBufferUsedSystem" runat="server" src="public/t.gif" height="14" class="barSystem" alt="" /><img id="imgBufferUsedGBPVR" runat="server" src="public/t.gif" height="14" class="barUsed" alt="" /><img id="imgBufferFree" runat="server" src="public/t.gif" height="14" class="barFree" alt="" /></p>
		<h3>Log file</h3>
		<p><asp:HyperLink id="hlLogFile" runat="server" /></p>
		<h3>Recordings</h3>
		<p><asp:Label id="lblScheduleStatus" runat="server" /></p>
		<h3>Capture sources</h3>
		<table class="grid">
			<asp:Repeater id="rptRecordingSource" runat="server">
				<ItemTemplate><tr class="tbg"><td><%# GetSourceName(Container) %></td><td><%# GetSourceStatus(Container) %></td></tr></ItemTemplate>
			</asp:Repeater>
		</table>
		<h3>Guide data</h3>
		<p><asp:Label id="lblEPGRemaining" runat="server" /></p>
		<h3>Transcoding</h3>
		<p><asp:Label id="lblCurrentTranscode" runat="server" /></p>
	</div>
	<gb:Footer runat="server" />
</body>
</html>
