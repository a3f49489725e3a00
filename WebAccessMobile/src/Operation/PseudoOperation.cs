/*
 * Reports a caller-set Progress as its status, with a null operation type and empty error and
 * extra info, and builds a new status object on each read.
 */
using System;
using Obnevio.WebAccessMobileCommon.Util;

namespace Obnevio.WebAccessMobile.Operation
{
    public class PseudoOperation : WAMAsynchronousOperation
    {
        public double Progress
        {
            get;
            set;
        }

        public override WAMAsyncOpStatusForStorage StatusForStorage
        {
            get
            {
                WAMAsyncOpStatusForStorage status = new WAMAsyncOpStatusForStorage(Token);
                status.OperationType = null;
                status.Progress = GetProgress();
                status.Error = string.Empty;
                status.ExtraInfo = string.Empty;
                return status;
            }
        }

        public PseudoOperation()
            : base(false)
        {
        }

        public override int GetProgress()
        {
            // The cast truncates, so a Progress of 99.9 reports 99.
            return (int)Progress;
        }
    }
}
