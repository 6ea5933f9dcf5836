// Stand-in for SharePoint 2010's site groups and their users (Microsoft.SharePoint.SPGroup,
// SPGroupCollection, SPUtility.GetPrincipalsInGroup): not SharePoint, only the members this project
// and its example call, held in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint
{
    public class SPGroup
    {
        private readonly SPWeb _web;
        private readonly List<SPUser> _users = new List<SPUser>();

        internal SPGroup(SPWeb web, string name) { _web = web; Name = name; }

        public string Name { get; private set; }
        internal IEnumerable<SPUser> Users { get { return _users; } }
        public bool ContainsCurrentUser { get { return _users.Contains(_web.CurrentUser); } }

        public void AddUser(SPUser user) { if (!_users.Contains(user)) _users.Add(user); }
    }

    public class SPGroupCollection : IEnumerable
    {
        private readonly SPWeb _web;
        private readonly List<SPGroup> _groups;

        internal SPGroupCollection(SPWeb web) : this(web, new List<SPGroup>()) { }
        private SPGroupCollection(SPWeb web, List<SPGroup> groups) { _web = web; _groups = groups; }

        public int Count { get { return _groups.Count; } }
        public SPGroup this[int index] { get { return _groups[index]; } }

        /// <summary>The group of that name; SharePoint throws for an unknown name.</summary>
        public SPGroup this[string name]
        {
            get
            {
                SPGroup group = _groups.Find(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase));
                if (group == null) throw new SPException("Group cannot be found.");
                return group;
            }
        }

        public void Add(string name, SPUser owner, SPUser defaultUser, string description)
        {
            SPGroup group = new SPGroup(_web, name);
            if (defaultUser != null) group.AddUser(defaultUser);
            _groups.Add(group);
        }

        internal SPGroupCollection Having(SPUser user) { return new SPGroupCollection(_web, _groups.Where(g => g.Users.Contains(user)).ToList()); }

        public IEnumerator GetEnumerator() { return _groups.GetEnumerator(); }
    }
}

namespace Microsoft.SharePoint.Utilities
{
    public static partial class SPUtility
    {
        /// <summary>The users of the site group of that name (at most maxCount), else the members of the directory group; null when there is no such group.</summary>
        public static SPPrincipalInfo[] GetPrincipalsInGroup(SPWeb web, string input, int maxCount, out bool reachedMaxCount)
        {
            SPGroup group = web.Site.RootWeb.SiteGroups.Cast<SPGroup>().FirstOrDefault(g => string.Equals(g.Name, input, StringComparison.OrdinalIgnoreCase));
            if (group == null) return DirectoryPrincipals.InGroup(input, maxCount, out reachedMaxCount);
            reachedMaxCount = group.Users.Count() > maxCount;
            return group.Users.Take(maxCount).Select(u => new SPPrincipalInfo { LoginName = u.LoginName, DisplayName = u.Name, Email = u.Email, PrincipalType = SPPrincipalType.User }).ToArray();
        }
    }
}
