/*
 * Collects briefcase template configuration entries for serialization. Callers add entries one at
 * a time to a private list, then call MakeBriefcaseInfoList to copy them into the public
 * BriefcaseInfo array, which is the form the data is exposed in.
 */
using System;
using System.Collections.Generic;

namespace Obnevio.WebAccessMobile.Operation
{
    [Serializable]
    public class BriefcaseTemplateConfigureInfo
    {
        public String briefcaseTemplateName;
        public int action;
        public String matchTemplate;
        public String name;
        public String[] validTemplateNames;
    }

    [Serializable]
    public class BriefcaseTemplateConfigureInfoList
    {
        public bool ignoreAll;
        public bool canCreateTemplate;

        private List<BriefcaseTemplateConfigureInfo> m_infoList;

        public BriefcaseTemplateConfigureInfo[] BriefcaseInfo;

        /// <summary>
        /// canCreateTemplate starts true, while ignoreAll keeps the bool default of false.
        /// </summary>
        public BriefcaseTemplateConfigureInfoList()
        {
            this.canCreateTemplate = true;
            m_infoList = new List<BriefcaseTemplateConfigureInfo>();
        }

        /// <summary>
        /// Always returns true, and null or duplicate entries are stored as given.
        /// </summary>
        public Boolean Add(BriefcaseTemplateConfigureInfo info)
        {
            m_infoList.Add(info);
            return true;
        }

        /// <summary>
        /// With no entries it returns false and leaves BriefcaseInfo as it was, which is null if it
        /// was never built.
        /// </summary>
        public Boolean MakeBriefcaseInfoList()
        {
            if (m_infoList.Count > 0)
            {
                BriefcaseInfo = m_infoList.ToArray();
                return true;
            }
            return false;
        }
    }
}
