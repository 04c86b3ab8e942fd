<%@ Control Language="c#" AutoEventWireup="false" Inherits="gbweb.Header" %>
<div class="tabbar"><div id="header" runat="server">
	<img id="logo" runat="server" src="images/logo.gif" alt="" />
	<ul class="tabs">
		<li class="guide"><a href="Guide.aspx">Guide</a></li>
		<li class="search"><a href="Search.aspx">Search</a></li>
		<li class="manage"><a href="Manage.aspx">Manage</a></li>
		<li class="videolibrary"><a href="Library.aspx?path=video">Video Library</a></li>
		<li class="musiclibrary"><a href="Library.aspx?path=music">Music Library</a></li>
		<li class="info"><a href="Info.aspx">Info</a></li>
		<li class="admin"><a href="Admin.aspx">Admin</a></li>
		<li class="colorcoding"><a href="ColorCoding.aspx">Color Coding</a></li>
		<li class="logout"><a href="Logout.aspx">Logout</a></li>
	</ul>
</div></div>
