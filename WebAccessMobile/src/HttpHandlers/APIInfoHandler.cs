/*
 * Builds a JSON catalogue of the methods marked with WAMWebMethod in this handler's own assembly,
 * giving each one's name, parameters, return type and, when available, a description. Descriptions
 * come from the XML documentation file in the install directory, which is read first into a map
 * keyed "Class.Method"; the reflection pass then looks each method up under the same key. If the
 * file or its directory is missing, the catalogue starts with a notice string and its entries
 * carry no Description at all. Replies longer than 2000 characters are compressed with deflate or
 * gzip, chosen from the client's Accept-Encoding header.
 */
using Obnevio.WebAccessMobile.Base;
using Obnevio.WebAccessMobileCommon.Util;
using Configuration = Obnevio.WebAccessMobileConfig.Configuration;
using Obnevio.WebAccessMobileConfig.Configurations;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;

namespace Obnevio.WebAccessMobile.HTTPHandlers
{
  public class APIInfoHandler : IHttpHandler
  {
    /// <summary>
    /// One instance may serve many requests; the only field is xmlPath, and all per-request data
    /// lives in locals.
    /// </summary>
    public bool IsReusable => true;

    /// <summary>
    /// Computed once, when the handler instance is constructed.
    /// </summary>
    private string xmlPath = Configuration.Instance.GetInstallPath() + "/WebAccessMobile.xml";

    public void ProcessRequest(HttpContext context)
    {
      Assembly assembly = typeof(APIInfoHandler).Assembly;

      Dictionary<string, string> xmlDic = new Dictionary<string, string>();

      XmlDocument xmlDocument = new XmlDocument();

      bool xmlFileExist = true;
      try
      {
        xmlDocument.Load(xmlPath);
        XmlNode docNode = xmlDocument.SelectSingleNode("/doc/members");

        string name = null, className = null;
        string[] slices = null;
        string lastslice = null;
        string[] classandfunction = null;
        foreach (XmlNode node in docNode.ChildNodes)
        {
          try
          {
            if (node.Attributes != null && node.Attributes["name"] != null)
            {
              name = node.Attributes["name"].InnerText;
            }
            else
              continue;

            // Splits on dots that are not inside a parameter list: the lookahead rejects a dot
            // followed by non-'(' characters and then ')'. For example,
            // "M:Ns.Cls.Run(System.String)" becomes ["M:Ns", "Cls", "Run(System.String)"].
            slices = Regex.Split(name, @"\.(?![^\(]*\))");
            lastslice = slices[slices.Length - 1];
            // Drops the parameter list, so "Run(System.String)" yields "Run" as element 0.
            classandfunction = lastslice.Split('(');

            if (slices != null && slices.Length >= 2 && classandfunction != null && classandfunction.Length >= 1)
            {
              // Continuing the example, the key is "Cls.Run", which is the same form as the key
              // built from type.Name and api.Name below.
              className = slices[slices.Length - 2] + "." + classandfunction[0];
            }
            else
              continue;
          }
          catch
          {
            // A member whose name cannot be parsed is skipped on its own; the rest of the file is
            // still read.
            continue;
          }
          // For overloads, all of which share one key, only the first summary is kept. InnerText
          // keeps the whitespace exactly as it appears in the XML.
          if (node["summary"] != null && !xmlDic.ContainsKey(className))
            xmlDic.Add(className, node["summary"].InnerText);

        }
      }
      catch (IOException e) when (e is FileNotFoundException || e is DirectoryNotFoundException)
      {
        // Only a missing file or directory is absorbed here; any other load error propagates out
        // of the request.
        xmlFileExist = false;
        AppServerLogger.LogException(e, WAMLoggingOptions.LogLevel.Critical, AppServerLogger.ErrorType.Service, null);
      }

      Dictionary<string, object> result = new Dictionary<string, object>();
      LinkedList<object> apiList = new LinkedList<object>();
      if (!xmlFileExist)
        apiList.AddFirst("No API Description Available");

      foreach (Type type in assembly.GetTypes())
      {
        // GetMethods returns public methods, including inherited ones.
        foreach (MethodInfo api in type.GetMethods())
        {
          if (api.GetCustomAttributes(typeof(WAMWebMethod), false).Length > 0)
          {
            Dictionary<string, object> apiData = new Dictionary<string, object>();
            apiData.Add("ApiName", api.Name);
            // The namespace is dropped, so classes with the same name in different namespaces
            // share one description.
            string key = type.Name + "." + api.Name;
            if (xmlFileExist)
            {
              if (xmlDic.ContainsKey(key))
              {
                apiData.Add("Description", xmlDic[key]);
              }
              else
              {
                // "None" means the XML exists but has no summary for the method; when the file is
                // missing, the Description key is omitted entirely.
                apiData.Add("Description", "None");
              }
            }

            LinkedList<object> parameterList = new LinkedList<object>();
            foreach (ParameterInfo param in api.GetParameters())
            {
              Dictionary<string, object> parameterInfo = new Dictionary<string, object>();
              parameterInfo.Add("Name", param.Name);
              parameterInfo.Add("Type", param.ParameterType.Name);
              parameterInfo.Add("Position", param.Position);
              parameterInfo.Add("IsOptional", param.IsOptional);
              if (param.IsOptional)
              {
                // RawDefaultValue gives the default as stored in metadata, without loading the
                // parameter's type.
                parameterInfo.Add("DefaultValue", param.RawDefaultValue);
              }

              parameterList.AddLast(parameterInfo);
            }
            apiData.Add("ParameterList", parameterList);
            apiData.Add("ReturnType", api.ReturnType.Name);
            apiList.AddLast(apiData);
          }
        }
      }
      result.Add("Api", apiList);

      var jsonString = JsonConvert.SerializeObject(result);

      // JSON string gets longer than 2K, turn on response compression
      if(jsonString.Length > 2000)
      {
        string encodings = context.Request.Headers["Accept-Encoding"];
        Stream filter = context.Response.Filter;
        if (encodings != null)
        {
          // Deflate wins whenever it is listed, even alongside gzip. "*" counts only when it is
          // the whole header. Both checks are case-sensitive substring matches.
          if (encodings.Contains("deflate") || encodings == "*")
          {
            // The compressor wraps the existing filter, so everything written to the response
            // afterwards passes through it.
            context.Response.Filter = new DeflateStream(filter, CompressionMode.Compress);
            context.Response.AppendHeader("Content-Encoding", "deflate");
          }
          else if (encodings.Contains("gzip"))
          {
            context.Response.Filter = new GZipStream(filter, CompressionMode.Compress);
            context.Response.AppendHeader("Content-Encoding", "gzip");
          }
        }
      }

      context.Response.ContentType = "application/json";
      context.Response.Write(jsonString);


      return;
    }
  }
}
