<%@ Page language="c#" AutoEventWireup="false" Inherits="gbweb.Details" %>
<!DOCTYPE html>
<html>
<head>
	<title>Details</title>
	<link rel="stylesheet" type="text/css" href="<%= gbweb.Global.ThemePath %>/styles.css" />
	<script type="text/javascript" src="public/gbweb.js"></script>
</head>
<body>
	<form id="Form1" runat="server">
		<div id="content">
			<h2><asp:Label id="showTitle" runat="server" /></h2>
			<asp:Panel id="subTitlePanel" runat="server"><i><asp:Label id="showSubTitle" runat="server" /></i></asp:Panel>
			<p><asp:Label id="showStartDate" runat="server" />, <asp:Label id="showTimes" runat="server" />, channel <asp:Label id="showChannel" runat="server" /></p>
			<asp:Panel id="descriptionPanel" runat="server"><p><asp:Label id="showDescription" runat="server" /></p></asp:Panel>
			<div id="divUniqueID" runat="server">Unique ID: <%= programUniqueIdentifier %></div>
			<asp:Panel id="recordingDetailsPanel" runat="server">
				<p>Quality: <asp:Label id="recordingQuality" runat="server" />
				<a id="watchLink" runat="server" class="btn-normal-small"><span>Watch</span></a></p>
			</asp:Panel>
			<asp:Panel id="recordingOptionsPanel" runat="server">
				<table>
					<tr><td>Quality</td><td><asp:DropDownList id="quality" runat="server">
						<asp:ListItem>High</asp:ListItem><asp:ListItem>Medium</asp:ListItem><asp:ListItem>Low</asp:ListItem>
						<asp:ListItem>Custom1</asp:ListItem><asp:ListItem>Custom2</asp:ListItem>
					</asp:DropDownList></td></tr>
					<tr><td>Record</td><td><asp:RadioButtonList id="radioTime" runat="server" RepeatDirection="Horizontal">
						<asp:ListItem Value="once" Selected="true">Once</asp:ListItem>
						<asp:ListItem Value="thisTime">This time</asp:ListItem>
						<asp:ListItem Value="anyTime">Any time</asp:ListItem>
					</asp:RadioButtonList></td></tr>
					<tr><td>On</td><td><asp:RadioButtonList id="radioDay" runat="server" RepeatDirection="Horizontal">
						<asp:ListItem Value="anyDay" Selected="true">Any day</asp:ListItem>
						<asp:ListItem Value="thisDay">This day</asp:ListItem>
						<asp:ListItem Value="days">These days:</asp:ListItem>
					</asp:RadioButtonList>
					<asp:CheckBoxList id="checkedDays" runat="server" RepeatDirection="Horizontal">
						<asp:ListItem>Monday</asp:ListItem><asp:ListItem>Tuesday</asp:ListItem><asp:ListItem>Wednesday</asp:ListItem>
						<asp:ListItem>Thursday</asp:ListItem><asp:ListItem>Friday</asp:ListItem><asp:ListItem>Saturday</asp:ListItem>
						<asp:ListItem>Sunday</asp:ListItem>
					</asp:CheckBoxList></td></tr>
					<tr><td>Keep</td><td><asp:TextBox id="keepRecordings" runat="server" Columns="3" /> recordings (0 keeps all)</td></tr>
				</table>
			</asp:Panel>
			<p><asp:LinkButton id="lnkRecordCancel" runat="server" CssClass="btn-normal-large"><span id="spanRecordCancel" runat="server"></span></asp:LinkButton></p>
			<asp:Label id="RecordMessage" runat="server" CssClass="error" Visible="false" />
		</div>
	</form>
</body>
</html>
