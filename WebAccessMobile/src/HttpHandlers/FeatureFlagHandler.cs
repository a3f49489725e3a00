/*
 * Answers a JSON POST asking whether one feature toggle is on for the current cloud account. The
 * body's "args" object names an ApplicationName and a ToggleName. Only the pairs fileshare/enabled
 * and webaccess/office365 are recognised, matched case-insensitively, and each is read from the
 * flags FeatureFlagsManager returns for the account id. Any other pair, or any failure while
 * resolving, is logged as critical and rethrown. The reply has the form {"d": {ToggleName,
 * ToggleValue}}.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.SessionState;

using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileCommon.Util.Cloud;
using Obnevio.WebAccessMobileConfig.Configurations;
using Obnevio.WebAccessMobileResources;

namespace Obnevio.WebAccessMobile.HttpHandlers
{
  /// <summary>
  /// Serialised as the "d" payload. ToggleName echoes the request's own spelling, not the
  /// lower-cased form.
  /// </summary>
  [Serializable]
  public class FeatureFlagResponse
  {
    public string ToggleName { get; set; }
    public bool ToggleValue { get; set; }
  }

  public class FeatureFlagHandler : IHttpHandler, IReadOnlySessionState, IRequiresSessionState
  {
    /// <summary>
    /// Written on every request. IsReusable is false, so each request gets its own instance and
    /// these values are not shared.
    /// </summary>
    private string _appName; //WebAccess or FileShare
    private string _toggleName; // Office 365 or Enabled

    public bool IsReusable
    {
      get
      {
        return false;
      }
    }

    public void ProcessRequest(HttpContext context)
    {
      HttpContext.Current = context;

      HttpRequest request = context.Request;
      // The whole body is read into a buffer sized by Content-Length and then decoded as UTF-8.
      byte[] bodyBytes = new byte[request.ContentLength];
      JavaScriptSerializer jscript = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue - 3 };

      request.InputStream.Read(bodyBytes, 0, request.ContentLength);

      string reqBody = Encoding.UTF8.GetString(bodyBytes);
      Dictionary<string, object> reqObj = jscript.Deserialize<Dictionary<string, object>>(reqBody);
      Dictionary<string, object> args = reqObj["args"] as Dictionary<string, object>;

      // When "args" is not a JSON object, the cast above yields null and the request fails with
      // EIC_BAD_REQUEST.
      if (args == null)
        throw new Exception(StringTable.GetErrorString("EIC_BAD_REQUEST"));


      var res = true;
      try
      {

        _appName = args["ApplicationName"].ToString() ?? "";
        _toggleName = (args["ToggleName"]).ToString();

        // Lower-casing makes matching case-insensitive; for example, "WebAccess" with "Office365"
        // reaches the office365 case.
        switch (_appName.ToLower())
        {
          case "fileshare":
            switch(_toggleName.ToLower())
            {
              case "enabled":
                var toggle = FeatureFlagsManager.GetFeatureFlags(WAMConnectionManager.GetCloudAccountId());
                res = toggle.EnableFileShare;
                break;
              default:
                throw new Exception(StringTable.GetErrorString("EIC_BAD_REQUEST"));

            }
            break;

          case "webaccess":
            switch(_toggleName.ToLower()) {
              case "office365":
                var toggle = FeatureFlagsManager.GetFeatureFlags(WAMConnectionManager.GetCloudAccountId());
                res = toggle.EnableOffice365;
                break;
              default:
                throw new Exception(StringTable.GetErrorString("EIC_BAD_REQUEST"));
            }
            break;
          default:
            throw new Exception(StringTable.GetErrorString("EIC_BAD_REQUEST"));
        }
      }
      catch (Exception e)
      {
        AppServerLogger.LogException(e, WAMLoggingOptions.LogLevel.Critical, AppServerLogger.ErrorType.Service, null);
        // A bare throw keeps the original stack trace after logging.
        throw;
      }

      HttpResponse httpResponse = context?.Response;

      if (httpResponse != null)
      {
        httpResponse.ContentType = "application/json";
        var data = new FeatureFlagResponse
        {
          ToggleName = _toggleName,
          ToggleValue = res,
        };
        httpResponse.Write(jscript.Serialize(new Dictionary<string, object> { {"d", data} }));
      }
    }
  }
}
