<%@ Page language="c#" AutoEventWireup="false" Inherits="gbweb.Login" %>
<!DOCTYPE html>
<html>
<head>
	<title>Login</title>
	<link rel="stylesheet" type="text/css" href="<%= gbweb.Global.ThemePath %>/styles.css" />
	<script type="text/javascript" src="public/md5.min.js"></script>
	<script type="text/javascript">
		// Sends md5(md5(password) + salt), never the password itself.
		function hashPassword() {
			// Mono renders an empty __EVENTTARGET beside the one the page registers: keep one.
			var targets = document.getElementsByName('__EVENTTARGET');
			while (targets.length > 1)
				targets[1].parentNode.removeChild(targets[1]);
			var password = document.getElementById('Password');
			document.getElementById('PasswordHash').value = md5(md5(password.value) + '<%= salt %>');
			password.value = '';
		}
	</script>
</head>
<body>
	<form id="Form1" runat="server">
		<div id="login">
			<img id="logo" runat="server" src="images/logo.gif" alt="" />
			<asp:Label id="invalidCredentialsLabel" runat="server" Visible="false" CssClass="error">Invalid user name or password.</asp:Label>
			<p><label for="Username">User name</label><br /><input id="Username" type="text" runat="server" /></p>
			<p><label for="Password">Password</label><br /><input id="Password" type="password" /></p>
			<input id="PasswordHash" type="hidden" runat="server" />
			<asp:LinkButton id="LoginButton" runat="server" CssClass="btn-normal-large" OnClientClick="hashPassword()"><span>Login</span></asp:LinkButton>
		</div>
	</form>
</body>
</html>
