<%@ WebService Language="C#" Class="Obnevio.WebAccessMobile.UserSettingsService" %>
