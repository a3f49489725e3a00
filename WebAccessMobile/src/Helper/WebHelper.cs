/*
 * Static helpers for two jobs: editing an HTML control's class attribute as a set of
 * space-separated names, and making HTTP requests to a Forms server. GetData, PostData and
 * PostFormData send requests with automatic redirects turned off, a browser user agent and a
 * caller-supplied cookie container, then read the whole response body. ParseVersion,
 * IsFormUsingRepositoryAuthentication and HasLoginPage call GetData and inspect either the page
 * text or a 302 Location header to infer the server's version and sign-in setup.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileResources;

namespace Obnevio.WebAccessMobile.Helper
{
  public static class WebHelper
  {
    /// <summary>
    /// Splitting drops empty entries, so runs of spaces collapse and a class already present is not
    /// added again; e.g. "a  b" plus "b" is written back as "a b".
    /// </summary>
    public static void AddCssClass(HtmlControl control, string cssClass)
    {
      List<string> classes;

      if (!string.IsNullOrEmpty(control.Attributes["class"]))
      {
        classes = control.Attributes["class"].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        if (!classes.Contains(cssClass))
        {
          classes.Add(cssClass);
        }
      }
      else
      {
        classes = new List<string> { cssClass };
      }

      control.Attributes["class"] = string.Join(" ", classes.ToArray());
    }

    /// <summary>
    /// Only the first matching entry is removed. An absent or empty attribute is written back as an
    /// empty string.
    /// </summary>
    public static void RemoveCssClass(HtmlControl control, string cssClass)
    {
      List<string> classes = new List<string>();

      if (!string.IsNullOrEmpty(control.Attributes["class"]))
      {
        classes = control.Attributes["class"].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
      }

      classes.Remove(cssClass);

      control.Attributes["class"] = string.Join(" ", classes.ToArray());
    }

    /// <summary>
    /// Fetches {server}/Home/About and returns the first match of a whitespace character followed
    /// by a dotted number of at least three parts. The leading whitespace is kept, e.g. " 10.2.1"
    /// from "Version 10.2.1", and "10.2" alone does not match.
    /// </summary>
    public static string ParseVersion(string server, bool cloudMode = false, CookieContainer cookieContainer = null)
    {
      HttpWebResponse response;
      string data = "";
      Uri uri;
      try
      {
        uri = new Uri(server.TrimEnd('/') + "/Home/About");
        data = GetData(uri, cookieContainer == null ? new CookieContainer() : cookieContainer, false, out response);
      }
      catch (Exception e)
      {
        throw ErrorHandler.Standardize(e, WebAccessMobileConfig.Configurations.WAMLoggingOptions.LogLevel.Critical);
      }

      string version = "";
      Regex regex = new Regex(@"\s\d+\.\d+(?:\.\d+)+");
      Match match = regex.Match(data);
      if (match.Success)
      {
        version = match.Groups[0].Value;
      }

      // When no version appears, known page text decides the outcome: the not-configured message
      // throws, an "Object moved" page is followed once, and otherwise the version is inferred
      // further down.
      if (string.IsNullOrEmpty(version))
      {
        string text = "Obnevio Forms has not been configured yet.";
        regex = new Regex(text);
        match = regex.Match(data);
        if (match.Success)
        {
          throw new Exception(text);
        }

        text = "Object moved";
        regex = new Regex(text);
        match = regex.Match(data);
        if (match.Success)
        {
          // Forms has moved; follow the redirect page.
          text = "Object moved to <a.*here";
          regex = new Regex(text);
          match = regex.Match(data);
          if (match.Success)
          {
            // The link is recovered by stripping fixed text around an href that starts with
            // /Forms, then appended to the server address; e.g. 'Object moved to <a
            // href="/Forms/Home/About">here' leaves "/Home/About".
            string link = match.Value;
            link = link.Replace("Object moved to <a href=\"/Forms", "");
            link = link.Replace("\">here", "");
            try
            {
              uri = new Uri(server.TrimEnd('/') + link);
            }
            catch
            {
              throw;
            }

            // The redirected page is parsed by the same rules, and a version found there is
            // returned at once. Either known message raises a standardized error. If neither
            // appears, control falls through to the "Version 10" check below.
            data = GetData(uri, cookieContainer == null ? new CookieContainer() : cookieContainer, false, out response);
            regex = new Regex(@"\s\d+\.\d+(?:\.\d+)+");
            match = regex.Match(data);
            if (match.Success)
            {
              version = match.Groups[0].Value;
            }

            if (string.IsNullOrEmpty(version))
            {
              text = "Obnevio Forms has not been configured yet.";
              regex = new Regex(text);
              match = regex.Match(data);
              if (match.Success)
              {
                throw ErrorHandler.Standardize(new Exception(text), WebAccessMobileConfig.Configurations.WAMLoggingOptions.LogLevel.Critical);
              }

              text = "Object moved";
              regex = new Regex(text);
              match = regex.Match(data);
              if (match.Success)
              {
                throw ErrorHandler.Standardize(new Exception("Obnevio Forms might be temporarily down or it may have moved permanently to a new web address."), WebAccessMobileConfig.Configurations.WAMLoggingOptions.LogLevel.Critical);
              }
            }
            else
            {
              return version;
            }
          }
          else
          {
            throw ErrorHandler.Standardize(new Exception("Obnevio Forms might be temporarily down or it may have moved permanently to a new web address."), WebAccessMobileConfig.Configurations.WAMLoggingOptions.LogLevel.Critical);
          }
        }

        // Fallback when no dotted version is found: a page containing "Version 10" is reported as
        // "10.0", and any other page as "9.1".
        string versionText = "Version 10";
        regex = new Regex(versionText);
        match = regex.Match(data);
        if (match.Success)
        {
          version = "10.0";
        }
        else
        {
          version = "9.1";
        }
      }

      return version;
    }

    /// <summary>
    /// Requests the server root without following redirects. A 302 to a Location starting with
    /// /forms/account/login, a 302 with no Location, or any other status returns true. An absolute
    /// redirect whose path is exactly /LFDSSTS/ returns false, and any other absolute redirect
    /// returns true.
    /// </summary>
    public static bool IsFormUsingRepositoryAuthentication(string server, out string errorMessage, bool cloudMode = false, CookieContainer cookieContainer = null)
    {
      errorMessage = "";
      HttpWebResponse response;
      Uri uri = new Uri(server.TrimEnd('/'));
      string data = GetData(uri, cookieContainer == null ? new CookieContainer() : cookieContainer, false, out response);
      if (response.StatusCode == HttpStatusCode.Found)
      {
        string location = response.Headers["Location"];
        if (location != null && location.ToLower().StartsWith("/forms/account/login"))
        {
          return true;
        }

        if (location != null)
        {
          // Uri(string) throws for a relative address, so any Location other than the login path
          // must be absolute here.
          Uri uri2 = new Uri(location);
          bool result = string.Compare(uri2.AbsolutePath, "/LFDSSTS/", StringComparison.InvariantCultureIgnoreCase) == 0;

          string sts = WebAccessMobileConfig.Configuration.Instance.GetConfiguration().LfdsSettings.WebSTS;
          if (result && !string.IsNullOrEmpty(sts))
          {
            // Compares host labels from the left over the shorter length. For example, "a.b.c"
            // against "a.x.c" differs at index 1, so errorMessage is set while the method still
            // returns false; if every compared label matches, no message is set.
            string[] stsArray = (new Uri(sts)).Host.Split('.');
            string[] redirectArray = uri2.Host.Split('.');
            int length = Math.Min(stsArray.Length, redirectArray.Length);
            int i = 0;
            for (i = 0; i < length; i++)
            {
              if (string.Compare(stsArray[i], redirectArray[i], StringComparison.InvariantCultureIgnoreCase) != 0)
                break;
            }
            if (i < length)
            {
              errorMessage = StringTable.GetString("EXCEPTION_FORM_SSO_NOT_MATCH_MOBILE");
            }
          }

          return !result;
        }
      }
      return true;
    }
    
    /// <returns> true if /account/login is a valid page; false if it redirects to /Home/Error404 </returns>
    public static bool HasLoginPage(string server, CookieContainer cookieContainer = null)
    {
      // Only a 302 whose Location starts with /forms/home/error404 counts as missing. Exceptions
      // raised by GetData propagate to the caller.
      Uri uri = new Uri(server.TrimEnd('/') + "/account/login");
      HttpWebResponse response;
      string data1 = GetData(uri, cookieContainer == null ? new CookieContainer() : cookieContainer, false, out response);
      if (response.StatusCode == HttpStatusCode.Found)
      {
        string location = response.Headers["Location"];
        if (location != null && location.ToLower().StartsWith("/forms/home/error404"))
        {
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Values go through ToString and UrlEncode, keys are appended as they are, and pairs are
    /// joined with '&amp;' without a trailing one; e.g. {a:"x y", b:1} gives "a=x+y&amp;b=1". A
    /// null value throws.
    /// </summary>
    public static string PostFormData(Uri uri, CookieContainer container, Dictionary<string, object> data, out HttpWebResponse response)
    {
      StringBuilder sb = new StringBuilder();
      var formData = data;
      foreach (var key in formData.Keys)
      {
        sb.Append(key);
        sb.Append("=");
        sb.Append(HttpUtility.UrlEncode(data[key.ToString()].ToString()));
        sb.Append("&");
      }
      // Keys are not escaped, so any non-ASCII key characters become '?' under ASCII encoding.
      ASCIIEncoding encoding = new ASCIIEncoding();
      Byte[] bytesData = encoding.GetBytes(sb.ToString().TrimEnd('&'));

      HttpWebRequest httpWebRequest = WebRequest.Create(uri) as HttpWebRequest;
      httpWebRequest.Method = "POST";
      httpWebRequest.ContentType = "application/x-www-form-urlencoded";
      httpWebRequest.ContentLength = bytesData.Length;
      httpWebRequest.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1; SV1; .NET CLR 1.1.4322; .NET CLR 2.0.50727)";
      httpWebRequest.AllowAutoRedirect = false;
      httpWebRequest.CookieContainer = container;
      // Falls back to "en" only when the culture name is null. The invariant culture's empty name
      // is sent as it is.
      httpWebRequest.Headers.Add("Accept-Language", Thread.CurrentThread?.CurrentCulture?.Name ?? "en");

      Stream requestStream = httpWebRequest.GetRequestStream();
      requestStream.Write(bytesData, 0, bytesData.Length);
      requestStream.Flush();
      requestStream.Close();

      response = httpWebRequest.GetResponse() as HttpWebResponse;

      Stream responseStream = response.GetResponseStream();
      StringBuilder responseString = new StringBuilder();
      // Lines are joined without their line breaks, the same way as in GetData.
      using (var streamReader = new StreamReader(responseStream, Encoding.UTF8))
      {
        string s = streamReader.ReadLine();
        while (s != null)
        {
          responseString.Append(s);
          s = streamReader.ReadLine();
        }
      }

      return responseString.ToString();
    }

    /// <summary>
    /// When async is true, the request runs through a delegate's BeginInvoke and its response is
    /// closed without being read. Both the out response and the return value are null, and errors
    /// are swallowed in the callback.
    /// </summary>
    public static string GetData(Uri uri, CookieContainer container, bool async, out HttpWebResponse response)
    {
      HttpWebRequest request = WebRequest.Create(uri) as HttpWebRequest;
      request.Method = "GET";
      request.ContentType = "application/x-www-form-urlencoded";
      request.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1; SV1; .NET CLR 1.1.4322; .NET CLR 2.0.50727)";
      request.AllowAutoRedirect = false;
      request.CookieContainer = container;
      request.Headers.Add("Accept-Language", Thread.CurrentThread?.CurrentCulture?.Name ?? "en");

      if (async)
      {
        Action getResponse = () => request.GetResponse().Close();
        getResponse.BeginInvoke(iar =>
        {
          try
          {
            var action = (Action)iar.AsyncState;
            action.EndInvoke(iar);
          }
          catch (Exception)
          {
          }
        }, getResponse);

        response = null;
        return null;
      }

      // With AllowAutoRedirect off, a 3xx response is returned here with its Location header
      // intact. HttpWebRequest raises WebException for error statuses.
      response = request.GetResponse() as HttpWebResponse;

      Stream responseStream = response.GetResponseStream();
      StringBuilder responseString = new StringBuilder();
      // Line breaks are dropped, so the body comes back as one line and later regex matches using
      // '.' can span what were separate lines.
      using (var streamReader = new StreamReader(responseStream, Encoding.UTF8))
      {
        string s = streamReader.ReadLine();
        while (s != null)
        {
          responseString.Append(s);
          s = streamReader.ReadLine();
        }
      }

      return responseString.ToString();
    }

    /// <summary>
    /// Same flow as GetData, except the given bytes are sent as the body. Accept-Language comes
    /// from the string table's language code, with "en" when that code is empty.
    /// </summary>
    public static string PostData(Uri uri, CookieContainer container, bool async, out HttpWebResponse response, Byte[] bytesex)
    {
      HttpWebRequest request = WebRequest.Create(uri) as HttpWebRequest;
      request.Method = "Post";
      request.ContentType = "application/x-www-form-urlencoded";
      request.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1; SV1; .NET CLR 1.1.4322; .NET CLR 2.0.50727)";
      request.AllowAutoRedirect = false;
      request.CookieContainer = container;
      request.Headers.Add("Accept-Language", string.IsNullOrEmpty(StringTable.GetString("_LANGUAGE_CODE")) ? "en" : StringTable.GetString("_LANGUAGE_CODE"));

      // ContentLength has to be set before GetRequestStream. The body is written synchronously
      // even when async is true, so only the wait for the response runs in the background.
      request.ContentLength = bytesex.Length;
      Stream requestStream = request.GetRequestStream();
      requestStream.Write(bytesex, 0, bytesex.Length);
      requestStream.Close();

      if (async)
      {
        Action getResponse = () => request.GetResponse().Close();
        getResponse.BeginInvoke(iar =>
        {
          try
          {
            var action = (Action)iar.AsyncState;
            action.EndInvoke(iar);
          }
          catch (Exception)
          {
          }
        }, getResponse);

        response = null;
        return null;
      }

      response = request.GetResponse() as HttpWebResponse;

      Stream responseStream = response.GetResponseStream();
      StringBuilder responseString = new StringBuilder();
      using (var streamReader = new StreamReader(responseStream, Encoding.UTF8))
      {
        string s = streamReader.ReadLine();
        while (s != null)
        {
          responseString.Append(s);
          s = streamReader.ReadLine();
        }
      }
      return responseString.ToString();
    }
  }
}
