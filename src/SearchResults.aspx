<%@ Page language="c#" AutoEventWireup="false" Inherits="gbweb.SearchResults" %>
<%@ Register TagPrefix="gb" TagName="Header" Src="Header.ascx" %>
<%@ Register TagPrefix="gb" TagName="Footer" Src="Footer.ascx" %>
<!DOCTYPE html>
<html>
<head>
	<title>Search Results</title>
	<link rel="stylesheet" type="text/css" href="<%= gbweb.Global.ThemePath %>/styles.css" />
	<script type="text/javascript" src="public/gbweb.js"></script>
</head>
<body>
	<gb:Header runat="server" ActiveTab="search" />
	<form id="Form1" runat="server">
		<div id="content">
			<asp:Label id="RecordMessage" runat="server" CssClass="error" Visible="false" />
			<asp:DropDownList id="Recordings" runat="server" Visible="false" />
			<p>
				Quality <asp:DropDownList id="quality" runat="server">
					<asp:ListItem>High</asp:ListItem><asp:ListItem>Medium</asp:ListItem><asp:ListItem>Low</asp:ListItem>
					<asp:ListItem>Custom1</asp:ListItem><asp:ListItem>Custom2</asp:ListItem>
				</asp:DropDownList>
				<asp:RadioButtonList id="radioTime" runat="server" RepeatDirection="Horizontal" RepeatLayout="Flow">
					<asp:ListItem Value="once" Selected="true">Once</asp:ListItem>
					<asp:ListItem Value="thisTime">This time</asp:ListItem>
					<asp:ListItem Value="anyTime">Any time</asp:ListItem>
				</asp:RadioButtonList>
				<asp:RadioButtonList id="radioDay" runat="server" RepeatDirection="Horizontal" RepeatLayout="Flow">
					<asp:ListItem Value="anyDay" Selected="true">Any day</asp:ListItem>
					<asp:ListItem Value="thisDay">This day</asp:ListItem>
					<asp:ListItem Value="days">These days:</asp:ListItem>
				</asp:RadioButtonList>
				<asp:CheckBoxList id="checkedDays" runat="server" RepeatDirection="Horizontal" RepeatLayout="Flow">
					<asp:ListItem>Monday</asp:ListItem><asp:ListItem>Tuesday</asp:ListItem><asp:ListItem>Wednesday</asp:ListItem>
					<asp:ListItem>Thursday</asp:ListItem><asp:ListItem>Friday</asp:ListItem><asp:ListItem>Saturday</asp:ListItem>
					<asp:ListItem>Sunday</asp:ListItem>
				</asp:CheckBoxList>
				Keep <asp:TextBox id="keepRecordings" runat="server" Columns="3" />
				<asp:LinkButton id="hlRecord" runat="server" CssClass="btn-normal-large"><span>Record</span></asp:LinkButton>
			</p>
			<asp:Table id="tableResults" runat="server" CssClass="grid" />
		</div>
	</form>
	<gb:Footer runat="server" />
</body>
</html>
