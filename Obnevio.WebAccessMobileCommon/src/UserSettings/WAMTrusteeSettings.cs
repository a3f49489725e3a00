/*
 * User settings bound to one repository trustee. The constructor captures the repository's
 * session, trustee and Everyone trustee, and the overridden properties return them. Writes through
 * the indexer go to the base class and are saved through the settings cache at once, unless
 * m_waitToUpdate defers them to a later Update call.
 */
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Util;
using System;
using System.Web;

namespace Obnevio.WebAccessMobileCommon.UserSettings
{
    [Serializable]
    public class WAMTrusteeSettings : WAMUserSettings
    {
        private TrusteeInfo m_trustee;
        private TrusteeInfo m_EveryoneTrustee;
        public WAMTrusteeSettings(WAMRepository repo)
            : base(repo)
        {
            m_session = repo.Session;
            m_trustee = repo.TrusteeInfo;
            initTime = DateTime.Now;
            // The Everyone trustee is looked up once here, so later changes to it are not seen by
            // this instance.
            m_EveryoneTrustee = repo.SettingsCache.EveryoneTrustee(repo.Session);
        }
        public override TrusteeInfo SecurableTrustee
        {
            get { return m_trustee; }
        }

        public override TrusteeInfo GetEveryoneTrustee
        {
            get { return m_EveryoneTrustee; }
        }
        public override Session Session
        {
            get { return m_session; }
        }

        public override string this[string s]
        {
            get { return GetUserAttribute(s, false); }
            set
            {
                SetUserAttribute(s, value);
                if (!m_waitToUpdate)
                    Update();
            }
        }

        public override void Update()
        {
            try
            {
                // Saves through the repository's settings cache. A failure is logged first, and
                // the read-only check then decides whether it propagates.
                m_repo.SettingsCache.SaveUserSettings();
            }
            catch (Exception ex)
            {
                AppServerLogger.LogInformationalException(ex);
                // If the user has read-only access, let the error just be logged at the informational level
                if (!m_trustee.ReadOnlyAccess)
                    throw;
            }
        }

        public override bool IsObnevioAccount
        {
            get
            {
                // Only LdapOrLocal trustees count as Obnevio accounts.
                return m_trustee.TrusteeType == TrusteeType.LdapOrLocal;
            }
        }

        public override TrusteeType TrusteeType
        {
            get { return m_trustee.TrusteeType; }
        }
    }
}
