<%@ Application Inherits="gbweb.Global" %>
