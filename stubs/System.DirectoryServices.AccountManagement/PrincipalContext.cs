// Replacement for .NET's System.DirectoryServices.AccountManagement (not part of Mono): only the members
// the project calls, doing the work over Mono's System.DirectoryServices against an LDAP directory.
namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType { Machine = 0, Domain = 1, ApplicationDirectory = 2 }

    /// <summary>The directory server ("host:port"), the container searched and the account bound with.</summary>
    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType, string name, string container, string userName, string password)
        {
            Name = name;
            Container = container;
            UserName = userName;
            Password = password;
        }

        internal readonly string Name;
        internal readonly string Container;
        internal readonly string UserName;
        internal readonly string Password;

        internal DirectoryEntry Entry(string dn, string userName, string password)
        {
            return new KeptOpenDirectoryEntry("LDAP://" + Name + "/" + dn, userName, password);
        }

        public void Dispose() { }
    }

    /// <summary>
    /// A directory entry whose connection stays open, to close with the process: closing a connection of
    /// Mono's LDAP client, on Dispose or when the garbage collector finalizes it, races with the client's
    /// reader thread, which then fails outside any caller and ends the process. Its Dispose leaves the
    /// connection open, and every entry and searcher made here is kept, so that none is finalized.
    /// </summary>
    internal sealed class KeptOpenDirectoryEntry : DirectoryEntry
    {
        private static readonly Collections.Generic.List<object> Kept = new Collections.Generic.List<object>();

        public KeptOpenDirectoryEntry(string path, string userName, string password) : base(path, userName, password)
        {
            Keep(this);
        }

        internal static T Keep<T>(T kept)
        {
            lock (Kept) Kept.Add(kept);
            return kept;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(false);
        }
    }
}
