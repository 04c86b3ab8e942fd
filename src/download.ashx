<%@ WebHandler Language="C#" Class="gbweb.Download" %>
