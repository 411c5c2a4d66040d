// Stand-in for the Exchange Web Services Managed API (Microsoft.Exchange.WebServices.dll, namespace
// Microsoft.Exchange.WebServices.Data), with the members that ExchangeWebService, ImapItem and the
// item classes of sbc_es call. It reads and changes the organisation store (exchange.xml) of the
// Exchange Server stand-in: a mailbox's folders under its root, the public folders under theirs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ZalteTra.Stubs;

namespace Microsoft.Exchange.WebServices.Data
{
    /// <summary>
    /// Serves Exchange Web Services calls from the organisation store, calling Organisation.Load on
    /// each request. ExchangeService.Open checks the URL and the user's mailbox rights, then walks
    /// a path of folder names down to a StoreFolder. Folder.Bind and FindFolders keep that path, so
    /// every later call reopens the folder by name. FindItems pages the items that pass
    /// SearchFilter.Admits. Item.Delete removes an item by its id and saves the store, and it is
    /// the only call here that writes.
    /// </summary>
    public enum ExchangeVersion { Exchange2007_SP1, Exchange2010, Exchange2013 }
    public enum WellKnownFolderName { Calendar, Contacts, DeletedItems, Drafts, Inbox, Journal, Notes, Outbox, SentItems, Tasks, MsgFolderRoot, PublicFoldersRoot, JunkEmail }
    public enum BasePropertySet { IdOnly }
    public enum LogicalOperator { And, Or }
    public enum DeleteMode { HardDelete }

    public class WebCredentials
    {
        internal readonly string User;
        /// <summary>
        /// The password and domain are dropped and only the user name is kept, so Open admits any
        /// password, unlike EWS, where the server authenticates the whole credential.
        /// </summary>
        public WebCredentials(string username, string password, string domain) { User = username; }
    }

    public class ExchangeService
    {
        public ExchangeService(ExchangeVersion requestedServerVersion) { RequestedServerVersion = requestedServerVersion; }
        public ExchangeVersion RequestedServerVersion { get; }
        public WebCredentials Credentials { get; set; }
        public Uri Url { get; set; }
        public int Timeout { get; set; } = 100000;
        public TimeZoneInfo TimeZone { get; } = TimeZoneInfo.Local;

        // A request: no network, the service answers only at this machine. Returns the store folder
        // (public root, or the root of the mailbox smtp, else of the credentials' own) down the path.
        internal StoreFolder Open(Organisation org, bool pub, string smtp, IEnumerable<string> path)
        {
            string host = Url?.Host ?? "", me = Environment.MachineName;
            if (Url == null || !(Url.IsLoopback || host.Equals(me, StringComparison.OrdinalIgnoreCase) || host.StartsWith(me + ".", StringComparison.OrdinalIgnoreCase)))
                throw new ServiceRequestException("The request failed. Unable to connect to the remote server");
            StoreFolder f = org.PublicFolders;
            if (!pub)
            {
                string user = Credentials?.User;
                ExMailbox m = org.Mailboxes.FirstOrDefault(x => smtp == null ? Eq(x.SamAccountName, user) : Eq(x.PrimarySmtpAddress, smtp))
                    ?? throw new ServiceResponseException("ErrorNonExistentMailbox", "The SMTP address has no mailbox associated with it.");
                if (!Eq(m.SamAccountName, user) && !org.Permissions.Any(p => !p.Deny && Eq(p.Identity, m.Name)
                        && (p.AccessRights ?? "").IndexOf("FullAccess", StringComparison.OrdinalIgnoreCase) >= 0
                        && Eq(p.User?.Substring(p.User.LastIndexOf('\\') + 1), user)))
                    throw new ServiceResponseException("ErrorAccessDenied", "Access is denied. Check credentials and try again.");
                f = m.Root;
            }
            foreach (string name in path)
                f = f.Folders.FirstOrDefault(c => c.Name == name) ?? throw FolderNotFound();
            return f;
        }

        internal static bool Eq(string a, string b) => a != null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        internal static Exception FolderNotFound() => new ServiceResponseException("ErrorFolderNotFound", "The specified folder could not be found in the store.");
    }

    public class Mailbox
    {
        internal readonly string Address;
        public Mailbox(string smtpAddress) { Address = smtpAddress; }
    }

    public class FolderId
    {
        internal readonly WellKnownFolderName Name;
        internal readonly Mailbox Mailbox;
        public FolderId(WellKnownFolderName folderName) : this(folderName, null) { }
        public FolderId(WellKnownFolderName folderName, Mailbox mailbox) { Name = folderName; Mailbox = mailbox; }
    }

    public class PropertyDefinitionBase
    {
        internal readonly Func<StoreItem, object> Read;
        internal PropertyDefinitionBase(Func<StoreItem, object> read = null) { Read = read; }
    }

    public static class FolderSchema
    {
        public static readonly PropertyDefinitionBase DisplayName = new PropertyDefinitionBase(), ChildFolderCount = new PropertyDefinitionBase(),
            TotalCount = new PropertyDefinitionBase(), WellKnownFolderName = new PropertyDefinitionBase();
    }

    public static class ItemSchema
    {
        public static readonly PropertyDefinitionBase Subject = new PropertyDefinitionBase(i => i.Subject), DateTimeCreated = new PropertyDefinitionBase(i => i.Created),
            DateTimeReceived = new PropertyDefinitionBase(i => i.Received), ItemClass = new PropertyDefinitionBase(i => i.ItemClass);
    }

    public class PropertySet
    {
        readonly List<PropertyDefinitionBase> m_props;
        public PropertySet(params PropertyDefinitionBase[] additionalProperties) : this(BasePropertySet.IdOnly, additionalProperties) { }
        public PropertySet(BasePropertySet basePropertySet, params PropertyDefinitionBase[] additionalProperties) { m_props = new List<PropertyDefinitionBase>(additionalProperties); }
        public void Add(PropertyDefinitionBase property) => m_props.Add(property);
        internal bool Contains(PropertyDefinitionBase property) => m_props.Contains(property);
    }

    public abstract class ViewBase
    {
        protected ViewBase(int pageSize) { PageSize = pageSize; }
        public int PageSize { get; set; }
        public int Offset { get; set; }
        public PropertySet PropertySet { get; set; }
    }

    public class FolderView : ViewBase { public FolderView(int pageSize) : base(pageSize) { } }
    public class ItemView : ViewBase { public ItemView(int pageSize) : base(pageSize) { } }

    public class FindFoldersResults
    {
        public List<Folder> Folders { get; internal set; }
        public bool MoreAvailable { get; internal set; }
    }

    public class FindItemsResults<TItem> where TItem : Item
    {
        public List<TItem> Items { get; internal set; }
        public bool MoreAvailable { get; internal set; }
    }

    public abstract class SearchFilter
    {
        internal abstract bool Admits(StoreItem item);

        public class IsGreaterThan : SearchFilter
        {
            readonly PropertyDefinitionBase m_prop; readonly object m_value;
            public IsGreaterThan(PropertyDefinitionBase propertyDefinition, object value) { m_prop = propertyDefinition; m_value = value; }
            internal override bool Admits(StoreItem item) => Comparer.Default.Compare(m_prop.Read(item), m_value) > 0;
        }

        public class IsLessThan : SearchFilter
        {
            readonly PropertyDefinitionBase m_prop; readonly object m_value;
            public IsLessThan(PropertyDefinitionBase propertyDefinition, object value) { m_prop = propertyDefinition; m_value = value; }
            internal override bool Admits(StoreItem item) => Comparer.Default.Compare(m_prop.Read(item), m_value) < 0;
        }

        public class SearchFilterCollection : SearchFilter
        {
            readonly LogicalOperator m_op; readonly SearchFilter[] m_filters;
            public SearchFilterCollection(LogicalOperator logicalOperator, params SearchFilter[] searchFilters) { m_op = logicalOperator; m_filters = searchFilters; }
            internal override bool Admits(StoreItem item) => m_op == LogicalOperator.And ? m_filters.All(f => f.Admits(item)) : m_filters.Any(f => f.Admits(item));
        }
    }

    public class Folder
    {
        readonly ExchangeService m_service;
        readonly bool m_public;
        readonly string m_smtp;
        readonly string[] m_path;
        readonly PropertySet m_props;
        readonly WellKnownFolderName? m_wellKnown;

        Folder(ExchangeService service, bool pub, string smtp, string[] path, StoreFolder f, PropertySet props)
        {
            m_service = service; m_public = pub; m_smtp = smtp; m_path = path; m_props = props;
            DisplayName = f.Name; ChildFolderCount = f.Folders.Count; TotalCount = f.Items.Count;
            m_wellKnown = path.Length == 0 ? (pub ? Data.WellKnownFolderName.PublicFoldersRoot : Data.WellKnownFolderName.MsgFolderRoot)
                : path.Length == 1 && !pub ? WellKnown(f.Name) : null;
        }

        // A default folder directly under a mailbox's root, by its English name ("Sent Items", "Junk E-Mail").
        static WellKnownFolderName? WellKnown(string name)
        {
            string key = (name ?? "").Replace(" ", "").Replace("-", "");
            foreach (WellKnownFolderName w in Enum.GetValues(typeof(WellKnownFolderName)))
                if (string.Equals(w.ToString(), key, StringComparison.OrdinalIgnoreCase)) return w;
            return null;
        }

        /// <summary>
        /// These three, like the Item properties, are filled from the store whatever property set
        /// was asked for, unlike EWS, which throws ServiceObjectPropertyException when a property
        /// that was not loaded is read.
        /// </summary>
        public string DisplayName { get; }
        public int ChildFolderCount { get; }
        public int TotalCount { get; }

        public WellKnownFolderName? WellKnownFolderName
        {
            get
            {
                if (m_props == null || !m_props.Contains(FolderSchema.WellKnownFolderName))
                    throw new ServiceObjectPropertyException("You must load or assign this property before you can read its value.");
                return m_wellKnown;
            }
        }

        public static Folder Bind(ExchangeService service, FolderId id, PropertySet propertySet)
        {
            bool pub = id.Name == Data.WellKnownFolderName.PublicFoldersRoot;
            string smtp = id.Mailbox?.Address;
            StoreFolder f = service.Open(Organisation.Load(), pub, smtp, new string[0]);
            string[] path = new string[0];
            if (!pub && id.Name != Data.WellKnownFolderName.MsgFolderRoot)
            {
                // A default folder is found by its English display name, so a renamed or localised
                // one is not found, unlike EWS, which resolves a well-known folder whatever it is
                // called.
                f = f.Folders.FirstOrDefault(c => WellKnown(c.Name) == id.Name) ?? throw ExchangeService.FolderNotFound();
                path = new[] { f.Name };
            }
            return new Folder(service, pub, smtp, path, f, propertySet);
        }

        public FindFoldersResults FindFolders(FolderView view)
        {
            StoreFolder f = m_service.Open(Organisation.Load(), m_public, m_smtp, m_path);
            List<Folder> page = f.Folders.Skip(view.Offset).Take(view.PageSize)
                .Select(c => new Folder(m_service, m_public, m_smtp, m_path.Concat(new[] { c.Name }).ToArray(), c, view.PropertySet)).ToList();
            return new FindFoldersResults { Folders = page, MoreAvailable = view.Offset + page.Count < f.Folders.Count };
        }

        public FindItemsResults<Item> FindItems(SearchFilter searchFilter, ItemView view)
        {
            StoreFolder f = m_service.Open(Organisation.Load(), m_public, m_smtp, m_path);
            List<StoreItem> found = f.Items.Where(i => searchFilter == null || searchFilter.Admits(i)).ToList();
            List<Item> page = found.Skip(view.Offset).Take(view.PageSize).Select(i => Item.Create(m_service, m_public, m_smtp, m_path, i)).ToList();
            return new FindItemsResults<Item> { Items = page, MoreAvailable = view.Offset + page.Count < found.Count };
        }
    }

    public class EmailAddress
    {
        internal EmailAddress(string name) { Name = name; }
        public string Name { get; }
    }

    public class Item
    {
        ExchangeService m_service;
        bool m_public;
        string m_smtp, m_id;
        string[] m_path;

        internal static Item Create(ExchangeService service, bool pub, string smtp, string[] path, StoreItem i)
        {
            Item item = i.Kind == "Email" ? new EmailMessage { From = new EmailAddress(i.From) } : i.Kind == "Appointment" ? new Appointment()
                : i.Kind == "Contact" ? new Contact() : i.Kind == "ContactGroup" ? new ContactGroup() : i.Kind == "Task" ? new Task() : new Item();
            item.m_service = service; item.m_public = pub; item.m_smtp = smtp; item.m_path = path; item.m_id = i.Id;
            item.Subject = i.Subject; item.DateTimeCreated = i.Created; item.DateTimeReceived = i.Received; item.ItemClass = i.ItemClass;
            return item;
        }

        internal Item() { }
        public string Subject { get; private set; }
        public DateTime DateTimeCreated { get; private set; }
        public DateTime DateTimeReceived { get; private set; }
        public string ItemClass { get; private set; }

        public void Delete(DeleteMode deleteMode)
        {
            Organisation org = Organisation.Load();
            StoreFolder f = m_service.Open(org, m_public, m_smtp, m_path);
            int index = f.Items.FindIndex(i => i.Id == m_id);
            if (index < 0)
                throw new ServiceResponseException("ErrorItemNotFound", "The specified object was not found in the store.");
            f.Items.RemoveAt(index);
            org.Save();
        }
    }

    public class EmailMessage : Item { public EmailAddress From { get; internal set; } }
    public class Appointment : Item { }
    public class Contact : Item { }
    public class ContactGroup : Item { }
    public class Task : Item { }

    public class ServiceResponse
    {
        readonly string m_text;
        internal ServiceResponse(string errorCode, string errorMessage) { m_text = errorCode + ": " + errorMessage; }
        public override string ToString() => m_text;
    }

    public class ServiceResponseException : Exception
    {
        internal ServiceResponseException(string errorCode, string message) : base(message) { Response = new ServiceResponse(errorCode, message); }
        public ServiceResponse Response { get; }
    }

    public class ServiceRequestException : Exception { internal ServiceRequestException(string message) : base(message) { } }
    public class ServiceObjectPropertyException : Exception { internal ServiceObjectPropertyException(string message) : base(message) { } }
}
