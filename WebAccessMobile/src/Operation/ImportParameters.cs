/*
 * Abstract bases for import request parameters and serializable import status details, with every
 * member virtual so subclasses can override it.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Security;
using System.Web;

namespace Obnevio.WebAccessMobile.Operation
{
    public abstract class ImportParameters
    {
        public virtual bool NewVersion { get; set; }
        /// <summary>
        /// AutoUnlock defaults to true, while the other members start as false or null.
        /// </summary>
        public virtual bool AutoUnlock { get; set; } = true;
        public virtual string Token { get; set; }
        public virtual bool TempFileCleanUp { get; set; }
    }

    [Serializable]
    public abstract class ImportStatusExtraInfo
    {
        public virtual int ParentFolderId { get; set; }
        public virtual string DocumentName { get; set; }
        public virtual string Volume{ get; set; }
    }
}
