using Obnevio.DocumentServices;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobileCommon.Connection;
using System.Configuration;
using System.IO;
using Obnevio.WebAccessMobileConfig.Util;
using Configuration = Obnevio.WebAccessMobileConfig.Configuration;

namespace Obnevio.WebAccessMobileCommon.Imaging
{
  /// <summary>
  /// This class is used to export a single document page to a file
  /// </summary>
  public class WAMDoExport
  {
    private string path;
    private DocumentExporter docexp;
    private IDocumentContents docOrVersion;
    private PageInfo page;
    private int docID;
    private WAMRepository repo;

    public WAMDoExport(string path, DocumentExporter docexp, IDocumentContents _docOrVersion, PageInfo page, int docID, WAMRepository repo)
    {
      this.path = path;
      this.docID = docID;
      this.docexp = docexp;
      this.repo = repo;
      this.docOrVersion = _docOrVersion;
      this.page = page;
    }

    /// <summary>
    /// A missing or unparsable UseCloudFileStorage setting counts as false, so the page is exported
    /// locally.
    /// </summary>
    public void DoExportJob()
    {
      // Export the document to cloud storage if we are using an S3 bucket in the cloud.
      // If cloud storage is not being used, export to the local machine.
      if (StringUtil.GetBooleanValue(ConfigurationManager.AppSettings["UseCloudFileStorage"], false))
      {
        // In cloud mode the path is treated as relative to the temp directory; Path.Combine
        // returns it unchanged if it is already rooted.
        var tempDir = Configuration.Instance.GetTempDirectoryPath();
        docexp.ExportPage(this.docOrVersion, this.page.PageNumber, Path.Combine(tempDir, this.path));
      }
      else
      {
        // Locally the given path is used as is, so it must already be a full target file path.
        docexp.ExportPage(this.docOrVersion, this.page.PageNumber, this.path);
      }
    }
  }
}
