<%@ Page language="c#" AutoEventWireup="false" Inherits="gbweb.PublicDownload" %>
