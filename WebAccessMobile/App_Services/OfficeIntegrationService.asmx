<%@ WebService Language="C#" Class="Obnevio.WebAccessMobile.App_Services.OfficeIntegrationService" %>
