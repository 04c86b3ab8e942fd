<%@ Control Language="c#" AutoEventWireup="false" Inherits="gbweb.Footer" %>
<div id="footer"><a href="public/ChangeLog.xml">Change log</a></div>
