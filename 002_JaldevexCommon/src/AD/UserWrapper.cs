/*
 * Wraps one Active Directory user found by identity in a PrincipalContext, and keeps both the
 * UserPrincipal and its underlying DirectoryEntry for the life of the instance. The principal
 * handles password changes, unlocking and simple properties. Account-control flags, proxy
 * addresses and other attributes are read straight from the DirectoryEntry. Most members check
 * IsInitialized first, so a user that was not found gives defaults (empty string, 0, false, null)
 * or no action, while LoginName and Name read the principal without that check. Dispose releases
 * both objects.
 */
using System;
using System.Collections.Specialized;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;

namespace Jaldevex.Common.AD
{
	public class UserWrapper : IDisposable
	{
		#region char

		/// <summary>
		/// When FindByIdentity returns null, both fields stay null, IsInitialized is false and
		/// Exist reports the user as missing.
		/// </summary>
		public UserWrapper( PrincipalContext ctx, string sUserName )
		{
			m_principal = UserPrincipal.FindByIdentity(ctx, sUserName);
			if (null != m_principal)
				m_entry = m_principal.GetUnderlyingObject() as DirectoryEntry;	
		}
		#endregion char

		#region destructor

		/// <summary>
		/// Releases the entry before the principal it came from; the null checks let Dispose run on
		/// a wrapper whose user was never found.
		/// </summary>
		public void Dispose()
		{
			if (null != m_entry)
				m_entry.Dispose();

			if (null != m_principal)
				m_principal.Dispose();
		}
		#endregion destructor

		#region public method

        /// <summary>
        /// Does nothing when the user was not found; otherwise it changes the password using the
        /// old one, then saves the principal.
        /// </summary>
        public void ChangePassword( String sOldPassword, String sNewPassword )
        {
            if (IsInitialized)
            {
                m_principal.ChangePassword(sOldPassword, sNewPassword);
                m_principal.Save();
            }
        }

        /// <summary>
        /// Выдает свойство пользователя из Active Directory.
        /// </summary>
        /// 
        /// <returns>
        /// Значение свойства AD.<br/>
        /// Если такое свойство отсутствует у пользователя, то выдает пустую строку.
        /// </returns>
        public String GetProperty(String fieldName)
        {
            // The result is an empty string for an unknown user, an absent attribute and a null
            // value alike, so callers cannot tell these cases apart.
            String value = "";
            if (this.IsInitialized && m_entry.Properties.Contains(fieldName))
            {
                Object valueObject = m_entry.Properties[fieldName].Value;
                if (null != valueObject)
                    value = valueObject.ToString();
            }
            return value;
        }

        /// <summary>
        /// Sets the password without needing the old one, then saves; it is skipped silently for a
        /// user that was not found.
        /// </summary>
        public void SetPassword( String sNewPassword )
        {
            if (IsInitialized)
            {
                m_principal.SetPassword(sNewPassword);
                m_principal.Save();
            }
        }

        public void Unlock()
        {
            // Acts only on a user that exists and is locked out, so calling it on an unlocked
            // account does nothing.
            if (this.IsInitialized && Lockout)
                m_principal.UnlockAccount();
        }
		#endregion public method

		#region public property

        public StringCollection AdditionalEmails
        {
            get
            {
                StringCollection aCol = new StringCollection();
                if (this.IsInitialized)
                {
                    // proxyAddresses holds prefixed address strings; a missing or empty collection
                    // gives an empty result.
                    PropertyValueCollection propValueCollection = m_entry.Properties["proxyaddresses"];
                    if ((null == propValueCollection) || (0 >= propValueCollection.Count))
                        return aCol;
                    
                    foreach( String sEmail in propValueCollection)
                        if (!String.IsNullOrEmpty(sEmail))
                        {
                            // Lower-casing before the test accepts the prefix in any letter case,
                            // and Substring(5) drops the five prefix characters; entries with
                            // other prefixes are skipped.
                            if (sEmail.ToLowerInvariant().StartsWith("smtp:"))
                                aCol.Add(sEmail.Substring(5));
                        }
                }
                return aCol;
            }
        }

		public int BadLogonCount
		{
			get
			{
				int nCount = 0;
                if (this.IsInitialized)
                    nCount = m_principal.BadLogonCount;
                return nCount;
			}
		}


        public Boolean Disabled
        {
            get
            {
                // Needs no IsInitialized check of its own: UserAccountFlags is 0 for a missing
                // user, so the masked test gives false.
                return 0 != ((int)UserAccountFlags & (int)UserAccountFlag.ADS_UF_ACCOUNTDISABLE);
            }
        }

        public String Email
        {
            get
            {
                String sEmail = null;
                if (this.IsInitialized)
                    sEmail = m_principal.EmailAddress;
                return sEmail;
            }
        }

		public bool Exist
        {
			get
			{
				return this.IsInitialized;
			}
		}

        /// <summary>
        /// Both objects must be present, so a principal whose underlying object is not a
        /// DirectoryEntry counts as not initialized.
        /// </summary>
        internal bool IsInitialized
        {
            get
            {
                return (null != m_principal) && (null != m_entry);
            }
        }

        /// <summary>Дата последней смены пароля.</summary>
        /// 
        /// <value>
        /// Текущее значение указанного свойства.<br/>
        /// Нет задания пароля -> <i>null</i>.
        /// </value>
        public DateTime? LastPasswordSet
        {
            get
            {
                DateTime? date = null;
                if (this.IsInitialized)
                    date = m_principal.LastPasswordSet;
                return date;
            }
        }

		public bool Lockout
		{
			get
            {
                return this.IsInitialized && m_principal.IsAccountLockedOut();
			}
		}

		public bool LockoutOnBadPasswordAttempt
		{
			get
			{
                bool lockedRecently = false;
                if (this.Lockout)
                {
                    DateTime? dt = m_principal.LastBadPasswordAttempt;
                    // True only when the account is locked and the last bad password attempt is
                    // under one minute old: an attempt 30 seconds ago gives true, and one 90
                    // seconds ago gives false. With no recorded attempt, HasValue is false and the
                    // result stays false.
                    if ((true == dt.HasValue) && ((DateTime.UtcNow - dt) < TimeSpan.FromMinutes(1)))
                        lockedRecently = true;
                }
                return lockedRecently;
			}
		}

		public String LoginName
		{
            get
            {
				return m_principal.SamAccountName;
			}
		}

		public String Name
		{
			get
			{
				return m_principal.Name;
			}
		}

        public bool PasswordExpired
        {
            get
            {
                // Tests the expiry bit of the computed flags, which read 0, and so false, for a
                // missing user.
                return 0 != ((int)UserAccountComputedFlags & (int)UserAccountFlag.ADS_UF_PASSWORD_EXPIRED);
            }
        }

		public bool PasswordNeverExpires
		{
			get
            {
                bool neverExpires = false;
                if (this.IsInitialized)
                    neverExpires = m_principal.PasswordNeverExpires;
                return neverExpires;
			}
		}
		#endregion public property

		#region private properties

		/// <summary>
		/// Выдает расширенную информацию об учетной записи.<br/>
		/// </summary>
		/// 
		/// <value>
		/// Значение атрибута <i>msDS-User-Account-Control-Computed</i>.<br/>
		/// Если атрибут отсутствует, то <i>0</i>.<br/>
		/// Для учета только Active Directory используются следующие значения:<br/>
        /// <i>UF_PASSWORD_EXPIRED</i> (0x800000) - пароль устарел,<br/>
        /// </value>
        private UserAccountFlag UserAccountComputedFlags
        {
            get
            {
                int value = 0;
                if (this.IsInitialized)
                {
                    // The computed attribute is a constructed one that the directory returns only
                    // when it is asked for by name, so the cache is refreshed for it on every
                    // read; without this the property would usually be absent and the value 0.
                    m_entry.RefreshCache( new String[] { c_sADProperty_MSDSUserAccountControlComputed });
                    PropertyValueCollection propValueCollection = m_entry.Properties[c_sADProperty_MSDSUserAccountControlComputed];
                    if ((null != propValueCollection) && (null != propValueCollection.Value))
                        value = Convert.ToInt32(propValueCollection.Value);
                }
                return (UserAccountFlag)value;
			}
		}
		/// <summary>
		/// Выдает основные опции учетной записи.<br/>
		/// </summary>
		/// 
		/// <value>
		/// Значение атрибута <i>userAccountControl</i>.<br/>
		/// Если атрибут отсутствует, то <i>0</i>.<br/>
		/// Для учета только Active Directory используются следующие значения:<br/>
        /// <i>UF_ACCOUNTDISABLE</i> (0x2) - отключен,<br/>
		/// <i>UF_DONT_EXPIRE_PASSWD</i> (0x10000) - срок пароля не ограничен
		/// </value>
        private UserAccountFlag UserAccountFlags
		{
			get
			{
				PropertyValueCollection propValueCollection = null;
				int value = 0;
                // Reads the cached userAccountControl value without a refresh; the assignment
                // inside the condition keeps the collection for the null check on its Value.
                if (this.IsInitialized && (null != (propValueCollection = m_entry.Properties[c_sADProperty_UserAccountControl])) && (null != propValueCollection.Value))
					value = Convert.ToInt32(propValueCollection.Value);
                return (UserAccountFlag)value;
			}
		}
		#endregion private properties

		#region data

        private const string c_sADProperty_MSDSUserAccountControlComputed = "msDS-User-Account-Control-Computed";
        private const string c_sADProperty_UserAccountControl = "userAccountControl";

        private DirectoryEntry    m_entry;      //!< ветвь пользователя в AD
        private UserPrincipal     m_principal;  //!< пользователь в AD

		// IADsUser document:
		// http://msdn.microsoft.com/en-us/library/windows/desktop/aa746340(v=vs.85).aspx
		#endregion data
	}
}
