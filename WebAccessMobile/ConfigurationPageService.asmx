<%@ WebService Language="C#" Class="Obnevio.WebAccessMobile.ConfigurationPageService" %>
