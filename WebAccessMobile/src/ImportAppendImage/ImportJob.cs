/*
 * Declares the event handler signatures for groups becoming ready, available or uploaded, for a
 * finished job and for page status changes, plus a two-state job enum; only the page status
 * handler is public.
 */
using Obnevio.DocumentServices;
using Obnevio.RepositoryAccess;
using LfOCRLibNET;
using Newtonsoft.Json;
using System;

namespace Obnevio.WebAccessMobile.ImportAppendImage
{
    internal delegate void GroupReadyForUploadHandler(object sender, GroupReadyForUploadArgs e);

    /// <summary>
    /// Takes plain EventArgs, so it carries no group data.
    /// </summary>
    internal delegate void GroupAvailableHandler(object sender, EventArgs e);


    internal delegate void GroupUploadedHandler(object sender, GroupUploadedArgs e);


    internal delegate void ImportJobDoneHandler(object sender, ImportJobDoneArgs e);

    public delegate void PageImportStatusChangedHandler(object sender, PageImportStatusChangedArgs e);

    public enum ImportJobState
    {
        InProgress = 0,
        Done = 1
    }

}
