/*
 * Plain holders for briefcase work: one carries the creation options (volume, merge flag, parent
 * id, password), and the other pairs a briefcase request with an importer.
 */
using System;

using Obnevio.RepositoryAccess;

namespace Obnevio.WebAccessMobile.Operation
{
    public class CreateBriefCaseParameters
    {
        public String Volume { get; set; }
        public Boolean Mergeconfliction { get; set; }
        public int ParentId { get; set; }
        public String Password { get; set; }
    }

    [Serializable]
    public class BriefCaseObject
    {
        // Briefcase
        public BriefcaseRequest _req { get; set; }

        public BriefcaseImporter briefcaseImporter { get; set; }

        public BriefCaseObject()
        {
        }
    }
}
