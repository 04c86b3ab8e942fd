<%@ Page language="c#" AutoEventWireup="false" Inherits="gbweb.Logout" %>
<!DOCTYPE html>
<html>
<head>
	<title>Logout</title>
	<link rel="stylesheet" type="text/css" href="<%= gbweb.Global.ThemePath %>/styles.css" />
</head>
<body>
	<div id="login">
		<p>You are signed out.</p>
		<p><a href="Login.aspx">Sign in</a></p>
	</div>
</body>
</html>
