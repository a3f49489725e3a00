/*
 * Ordered stages of a briefcase import, explicitly numbered 0 through 4.
 */
using System.Web;

namespace Obnevio.WebAccessMobile.Operation
{
    public enum ImportBriefCaseStage
    {
        NotStart = 0,
        FileUploaded = 1,
        WaitingforPassword = 2,
        WaitingforMetadata = 3,
        Finished = 4
    }
}
