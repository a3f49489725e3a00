<%@ WebHandler Language="C#" Class="Obnevio.WebAccessMobileCommon.Imaging.CreateStampPreviewHandler" %>
