// Stand-in for SharePoint 2010's look-up of a directory group's members (behind
// SPUtility.GetPrincipalsInGroup): not SharePoint. It asks the LDAP directory that the settings
// DirectoryServer, DirectoryContainer, DirectoryUser, DirectoryPassword and DirectoryDomain name,
// through System.DirectoryServices.
using System.Collections.Generic;
using System.Configuration;
using System.DirectoryServices;

namespace Microsoft.SharePoint.Utilities
{
    internal static class DirectoryPrincipals
    {
        /// <summary>The members of the group whose sAMAccountName is the input (with or without "DOMAIN\"); null when there is no such group.</summary>
        internal static SPPrincipalInfo[] InGroup(string input, int maxCount, out bool reachedMaxCount)
        {
            reachedMaxCount = false;
            string domain = ConfigurationManager.AppSettings["DirectoryDomain"];
            string sam = input.Substring(input.IndexOf('\\') + 1).Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29");
            // The entries and the searcher are kept, neither disposed nor finalized: closing a connection of
            // Mono's LDAP client races with its reader thread, which then fails outside any caller and ends the process.
            SearchResult group = Keep(new DirectorySearcher(Entry(ConfigurationManager.AppSettings["DirectoryContainer"]), "(&(objectClass=group)(sAMAccountName=" + sam + "))")).FindOne();
            if (group == null)
                return null;
            List<SPPrincipalInfo> members = new List<SPPrincipalInfo>();
            foreach (string dn in group.Properties["member"])
            {
                if (members.Count == maxCount)
                {
                    reachedMaxCount = true;
                    break;
                }
                DirectoryEntry member = Entry(dn);
                bool isGroup = member.Properties["objectClass"].Contains("group");
                members.Add(new SPPrincipalInfo
                {
                    LoginName = domain + "\\" + member.Properties["sAMAccountName"].Value,
                    DisplayName = (string)member.Properties["cn"].Value,
                    Email = (string)member.Properties["mail"].Value,
                    PrincipalType = isGroup ? SPPrincipalType.SecurityGroup : SPPrincipalType.User,
                });
            }
            return members.ToArray();
        }

        private static readonly List<object> Kept = new List<object>();

        private static T Keep<T>(T kept)
        {
            lock (Kept) Kept.Add(kept);
            return kept;
        }

        private static DirectoryEntry Entry(string dn)
        {
            return Keep(new DirectoryEntry("LDAP://" + ConfigurationManager.AppSettings["DirectoryServer"] + "/" + dn,
                ConfigurationManager.AppSettings["DirectoryUser"], ConfigurationManager.AppSettings["DirectoryPassword"]));
        }
    }
}
