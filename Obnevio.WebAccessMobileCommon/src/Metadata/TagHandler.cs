/*
 * Carries out tag operations for one repository connection: listing, reading, creating, editing,
 * duplicating and deleting tags, and finding the trustees a tag is assigned to. Every call goes
 * through m_repo.Session. GetTagById reads a TagInfo and hands it to GetTag, which turns the
 * watermark position enum into an X/Y grid cell and merges the tag's access rules into one entry
 * per SID. EditTag and CreateTag go the other way, using GetWaterMarkFromPosition to map the grid
 * cell back to the enum. GetAssignedTrustees scans four trustee sources in turn and concatenates
 * what it finds.
 */
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobileConfig.Configurations;
using Trustee = Obnevio.RepositoryAccess.Trustee;
using TrusteeType = Obnevio.RepositoryAccess.TrusteeType;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Interfaces;
using Obnevio.WebAccessMobileCommon.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;

namespace Obnevio.WebAccessMobileCommon.Metadata
{
    internal class TagHandler : ITag
    {
        /// <summary>
        /// Set once in the constructor; every repository call here uses its Session.
        /// </summary>
        private WAMRepository m_repo;

        internal TagHandler(WAMRepository repo)
        {
            this.m_repo = repo;
        }

        /// <summary>
        /// Returns all tags in repo.
        /// </summary>
        /// <returns></returns>
        public TagDefinition[] GetAllTagDefinitions()
        {
            // Select is lazy, so ToArray must run inside the using block, before the enumerator is
            // disposed.
            using (var tagInfos = Tag.EnumAll(m_repo.Session))
            {
                return tagInfos.Select((tagInfo) => new TagDefinition((TagInfo)tagInfo)).ToArray();
            }
        }

        /// <summary>
        /// Gets tag by its ID.
        /// </summary>
        /// <returns></returns>
        public WebTag GetTagById(int id)
        {
            // CanChange on the result comes from the current session's privileges, not from the
            // tag itself.
            TagInfo tagInfo = Tag.GetInfo(id, m_repo.Session);
            return GetTag(tagInfo);
        }

        /// <summary>
        /// The string ID goes through int.Parse, so non-numeric input throws FormatException before
        /// any enumeration. Results come in a fixed order: repository accounts, then Windows, LDAP
        /// and Lfds trustees. A trustee found in more than one source appears once per source.
        /// </summary>
        public AccessControlTrusee[] GetAssignedTrustees(string tagId)
        {
            List<AccessControlTrusee> trustees = new List<AccessControlTrusee>();

            int tId = int.Parse(tagId);
            // local accounts
            using (var accounts = Account.EnumAll(m_repo.Session, null, 0, -1, SortDirection.None))
            {
                foreach (var lfAccounts in accounts)
                {
                    AccountInfo account = (AccountInfo)lfAccounts;

                    // Loads trustee info once per account, so the cost grows with the number of
                    // repository accounts.
                    if (account.GetTrusteeInfo().Tags.Any((tag) => tag.TagId == tId))
                    {
                        var accountedTrustee = new AccessControlTrusee()
                        {
                            ID = account.Id.ToString(),
                            Name = account.Name
                        };

                        // Only User and Group set Type; an account of any other trustee type keeps
                        // the enum's default value.
                        if (account.TrusteeType == TrusteeType.User)
                        {
                            accountedTrustee.Type = WebTrusteeType.ObnevioUser;
                        }
                        else if (account.TrusteeType == TrusteeType.Group)
                        {
                            accountedTrustee.Type = WebTrusteeType.ObnevioGroup;
                        }

                        trustees.Add(accountedTrustee);
                    }
                }
            }

            // windows accounts
            using (var accounts = Trustee.EnumAllWindowsAccounts(m_repo.Session, 0, -1))
            {
                // Unlike repository accounts, which use their numeric account ID, Windows trustees
                // are identified by their SID string.
                foreach (TrusteeInfo trustee in accounts)
                {
                    if (trustee.Tags.Any((tag) => tag.TagId == tId))
                    {
                        AccountReference account = new AccountReference(trustee.Sid, m_repo.Session);
                        var trusteeArgs = new AccessControlTrusee()
                        {
                            ID = trustee.Sid.Value,
                            Name = account.AccountName
                        };

                        // This check is an ordinal, case-sensitive comparison, unlike the
                        // case-insensitive checks in RAExtension.
                        if (trustee.Sid.Value.Equals(WebTrusteeSid.EVERYONE_SID))
                        {
                            trusteeArgs.Type = WebTrusteeType.Everyone;
                        }
                        else
                        {
                            if(account.IsUser)
                            {
                                trusteeArgs.Type = WebTrusteeType.WindowsUser;
                            }
                            else
                            {
                                trusteeArgs.Type = WebTrusteeType.WindowsGroup;
                            }
                        }

                        trustees.Add(trusteeArgs);
                    }
                }
            }

            // ldap
            using (var readerObj = Trustee.EnumSecuredLdapAccounts(m_repo.Session, 0, -1))
            {
                // Each reader is drained to an array and closed before filtering; the using block
                // still disposes it afterwards.
                var ldapTrustees = readerObj.ToArray();
                readerObj.Close();

                trustees.AddRange(ldapTrustees.Where(trusteeInfo =>
                        trusteeInfo.Tags.Any((tag) => tag.TagId == tId)
                    ).Select(trusteeInfo => new AccessControlTrusee()
                    {
                        ID = trusteeInfo.Sid.Value,
                        Name = trusteeInfo.LdapFriendlyName,
                        Type = trusteeInfo.IsLdapUser ? WebTrusteeType.LdapUser : WebTrusteeType.LdapGroup
                    })
                );
            }

            // lfds
            using (var readerObj = Trustee.EnumSecuredLfdsAccounts(m_repo.Session, 0, -1))
            {
                // Name is taken from LfdsName as stored, without the suffix that GetRealName adds.
                var lfdsTrustees = readerObj.ToArray();
                readerObj.Close();
                
                trustees.AddRange(lfdsTrustees.Where(trusteeInfo => 
                        trusteeInfo.Tags.Any((tag) => tag.TagId == tId)
                    ).Select(trusteeInfo => new AccessControlTrusee()
                    {
                        ID = trusteeInfo.Sid.Value,
                        Name = trusteeInfo.LfdsName,
                        Type = trusteeInfo.IsLfdsUser ? WebTrusteeType.LfdsUser : WebTrusteeType.LfdsGroup
                    })
                );
            }
            
            return trustees.ToArray();
        }

        #region Helper

        /// <summary>
        /// Builds the client WebTag from a TagInfo: plain fields, the edit permission, the
        /// watermark normalized to grid coordinates, and the per-trustee rights.
        /// </summary>
        private WebTag GetTag(TagInfo tagInfo)
        {
            WebTag tag = new WebTag();
            tag.ID = tagInfo.Id;
            tag.Name = tagInfo.Name;
            tag.Description = tagInfo.Description;
            tag.IsSecure = tagInfo.IsSecure;

            // True when the session holds the SecurityAdmin privilege, so every tag read in the
            // same session gets the same value.
            tag.CanChange = m_repo.Session.HasAnyPrivileges(Privileges.SecurityAdmin);

            tag.Watermark = new WebWatermark();
            tag.Watermark.Text = tagInfo.WatermarkText;
            tag.Watermark.Intensity = tagInfo.WatermarkIntensity;
            // Any intensity outside 0..100 is replaced: -5 becomes 30, while 0 and 100 are kept.
            if (tag.Watermark.Intensity < 0 || tag.Watermark.Intensity > 100)
                tag.Watermark.Intensity = 30; // data validation
            // When the watermark text is empty, the stored rotation and size are ignored and 0 and
            // 50 are reported instead.
            tag.Watermark.RotationAngle = tagInfo.WatermarkText.Length > 0 ? tagInfo.WatermarkRotationAngle : 0;
            tag.Watermark.PercentSize = tagInfo.WatermarkText.Length > 0 ? tagInfo.WatermarkTextSize : 50;
            
            // Each case is the inverse of GetWaterMarkFromPosition, e.g. CenterRight gives X 2 and
            // Y 1. A value not listed leaves both coordinates at 0, the upper-left cell.
            switch (tagInfo.WatermarkPosition)
            {
                case WatermarkPosition.UpperLeft:
                    tag.Watermark.XPosition = 0;
                    tag.Watermark.YPosition = 0;
                    break;
                case WatermarkPosition.Top:
                    tag.Watermark.XPosition = 1;
                    tag.Watermark.YPosition = 0;
                    break;
                case WatermarkPosition.UpperRight:
                    tag.Watermark.XPosition = 2;
                    tag.Watermark.YPosition = 0;
                    break;
                case WatermarkPosition.CenterLeft:
                    tag.Watermark.XPosition = 0;
                    tag.Watermark.YPosition = 1;
                    break;
                case WatermarkPosition.Center:
                    tag.Watermark.XPosition = 1;
                    tag.Watermark.YPosition = 1;
                    break;
                case WatermarkPosition.CenterRight:
                    tag.Watermark.XPosition = 2;
                    tag.Watermark.YPosition = 1;
                    break;
                case WatermarkPosition.BottomLeft:
                    tag.Watermark.XPosition = 0;
                    tag.Watermark.YPosition = 2;
                    break;
                case WatermarkPosition.Bottom:
                    tag.Watermark.XPosition = 1;
                    tag.Watermark.YPosition = 2;
                    break;
                case WatermarkPosition.BottomRight:
                    tag.Watermark.XPosition = 2;
                    tag.Watermark.YPosition = 2;
                    break;
            }
            
            // Rules are merged by SID: several rules for the same trustee become one entry whose
            // allow and deny flags are OR-ed together. Each rule does a linear Find over the
            // entries built so far.
            List<WebTagAccessRights> trusteeRights = new List<WebTagAccessRights>();
            foreach (TagEntryAccessRule entryTrustee in tagInfo.GetAccessControl().GetAccessRules())
            {
                // Translating each identity to a SID makes the ID strings of different rules
                // comparable.
                var sid = (SecurityIdentifier)entryTrustee.IdentityReference.Translate(typeof(SecurityIdentifier));
                WebTagAccessRights ts = trusteeRights.Find((WebTagAccessRights rights) =>
                {
                    return rights.Trustee.ID == sid.Value;
                });

                // Name and type lookups run only for the first rule of each SID; later rules reuse
                // that entry.
                if (ts == null)
                {
                    var trusteeStr = new AccessControlTrusee()
                    {
                        ID = sid.Value,
                        Name = sid.GetRealName(m_repo.Session),
                        Type = sid.GetTrusteeType(m_repo.Session)
                    };

                    ts = new WebTagAccessRights()
                    {
                        Trustee = trusteeStr,
                        AllowFeatureRights = WebFeatureRights.None,
                        DenyFeatureRights = WebFeatureRights.None
                    };

                    trusteeRights.Add(ts);
                }

                // Allow and deny bits are kept separately, so the same right can appear in both
                // sets; nothing here resolves the conflict.
                if (entryTrustee.AccessControlType == AuthorizationRuleType.Allow)
                {
                    // The cast keeps the numeric flag bits from the repository rule unchanged.
                    ts.AllowFeatureRights |= (WebFeatureRights)entryTrustee.FeatureRights;
                }
                else
                {
                    ts.DenyFeatureRights |= (WebFeatureRights)entryTrustee.FeatureRights;
                }
            }

            tag.AccessRights = trusteeRights.ToArray();
            return tag;
        }
        #endregion

        #region Perform tag specific actions

        /// <summary>
        /// Stops at the first ID that fails, and deletions already made are kept. int.Parse errors
        /// are not caught here because the catch only handles repository exceptions.
        /// </summary>
        public void DeleteTags(string[] ids)
        {
            foreach (var id in ids)
            {
                try
                {
                    Tag.Delete(int.Parse(id), m_repo.Session);
                }
                catch (ObnevioRepositoryException err)
                {
                    // Every repository error is logged at Critical level before it is rethrown.
                    AppServerLogger.LogException(err, WAMLoggingOptions.LogLevel.Critical);
                    // For this code, a new exception with the same message wraps the original one.
                    // Other codes are rethrown with `throw;`, which keeps the original stack
                    // trace.
                    if (err.ErrorCode == 9120) // TA_E_IN_USE
                    {
                        throw new ObnevioRepositoryException(err.Message, err);
                    }

                    throw;
                }
            }
        }

        /// <summary>
        /// Overwrites the stored name, description, security flag and watermark with the client's
        /// values. Unlike CreateTag, it uses tag.Watermark without a null check. Null description
        /// or watermark text is stored as an empty string. Access rights are not written here.
        /// </summary>
        public void EditTag(WebTag tag)
        {
            TagInfo tagInfo = Tag.GetInfo(tag.ID, m_repo.Session);
            tagInfo.Name = tag.Name;
            tagInfo.Description = tag.Description ?? "";
            tagInfo.IsSecure = tag.IsSecure;
            tagInfo.WatermarkText = tag.Watermark.Text ?? "";
            tagInfo.WatermarkTextSize = tag.Watermark.PercentSize;
            tagInfo.WatermarkRotationAngle = tag.Watermark.RotationAngle;
            tagInfo.WatermarkIntensity = tag.Watermark.Intensity;
            // Coordinates outside the 0-2 grid end up as BottomRight.
            tagInfo.WatermarkPosition = GetWaterMarkFromPosition(tag.Watermark.XPosition, tag.Watermark.YPosition);
            tagInfo.Save();
        }

        /// <summary>
        /// The session is assigned before Save so the new tag is stored in this repository. If
        /// Watermark is null, the watermark fields keep their TagInfo defaults. Returns the saved
        /// TagInfo.
        /// </summary>
        public TagInfo CreateTag(WebTag tag)
        {
            TagInfo tagInfo = new TagInfo();
            tagInfo.Name = tag.Name;
            tagInfo.Description = tag.Description ?? "";
            tagInfo.IsSecure = tag.IsSecure;
            tagInfo.Session = m_repo.Session;

            if(tag.Watermark != null)
            {
                tagInfo.WatermarkText = tag.Watermark.Text ?? "";
                tagInfo.WatermarkTextSize = tag.Watermark.PercentSize;
                tagInfo.WatermarkRotationAngle = tag.Watermark.RotationAngle;
                tagInfo.WatermarkIntensity = tag.Watermark.Intensity;
                tagInfo.WatermarkPosition = GetWaterMarkFromPosition(tag.Watermark.XPosition, tag.Watermark.YPosition);
            }

            tagInfo.Save();
            return tagInfo;
        }

        public void DuplicateTags(int[] tagIds)
        {
            foreach (var tagId in tagIds)
            {
                TagInfo tagInfo = Tag.GetInfo(tagId, m_repo.Session);
                TagEntrySecurity security = null;
                TagEntrySecurity curSecurity = tagInfo.GetAccessControl();
                // Rules are copied one by one into a new TagEntrySecurity, which is then applied
                // to the new tag.
                security = new TagEntrySecurity();
                foreach (TagEntryAccessRule tagEntry in curSecurity.GetAccessRules())
                {
                    security.AddAccessRule(tagEntry);
                }

                // The session is cleared on the loaded info, and Tag.Create receives the session
                // as a separate argument.
                tagInfo.Session = null;
                TagInfo newTag = Tag.Create(tagInfo, true, m_repo.Session);
                newTag.SetAccessControl(security);

                // Intensity is copied from the source tag explicitly, and Save is called after the
                // access control has been set.
                newTag.WatermarkIntensity = tagInfo.WatermarkIntensity;
                newTag.Save();
            }
        }
        #endregion

        #region Helper

        /// <summary>
        /// Inverse of the switch in GetTag. Any pair outside the 0-2 grid, e.g. (3,0) or (-1,1),
        /// falls through to BottomRight.
        /// </summary>
        private WatermarkPosition GetWaterMarkFromPosition(int xPosition, int yPosition)
        {
            if (xPosition == 0 && yPosition == 0)
                return WatermarkPosition.UpperLeft;
            else if (xPosition == 1 && yPosition == 0)
                return WatermarkPosition.Top;
            else if (xPosition == 2 && yPosition == 0)
                return WatermarkPosition.UpperRight;
            else if (xPosition == 0 && yPosition == 1)
                return WatermarkPosition.CenterLeft;
            else if (xPosition == 1 && yPosition == 1)
                return WatermarkPosition.Center;
            else if (xPosition == 2 && yPosition == 1)
                return WatermarkPosition.CenterRight;
            else if (xPosition == 0 && yPosition == 2)
                return WatermarkPosition.BottomLeft;
            else if (xPosition == 1 && yPosition == 2)
                return WatermarkPosition.Bottom;
            else
                return WatermarkPosition.BottomRight;
        }
        #endregion
    }
}
