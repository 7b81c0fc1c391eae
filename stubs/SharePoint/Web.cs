// Stand-in for the SharePoint client object model (Microsoft.SharePoint.Client): in-memory sites kept by URL, their lists, fields, content types and items.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Client.Taxonomy;

namespace Microsoft.SharePoint.Client
{
    public class Web : ClientObject
    {
        private static readonly Dictionary<string, Web> Sites = new Dictionary<string, Web>(StringComparer.OrdinalIgnoreCase);
        private TermStore termStore;
        internal ClientContext CurrentContext;

        internal Web(string url, string title)
        {
            Url = url.TrimEnd('/');
            Title = title;
            var path = Uri.UnescapeDataString(new Uri(Url).AbsolutePath).TrimEnd('/');
            ServerRelativeUrl = path == "" ? "/" : path;
            Lists = new ListCollection { Parent = this };
        }

        /// <summary>Lays out a new, empty site at the URL, in place of any site there.</summary>
        public static Web Add(string url, string title)
        {
            var web = new Web(url, title);
            Sites[web.Url] = web;
            return web;
        }

        internal static Web Find(string url)
        {
            Web web;
            return Sites.TryGetValue(url.TrimEnd('/'), out web) ? web : null;
        }

        internal string Url { get; }
        public string Title { get; }
        public string ServerRelativeUrl { get; }
        public ListCollection Lists { get; }
        internal TermStore TermStore => termStore ?? (termStore = new TermStore { Parent = this });

        /// <summary>The folder at a server-relative URL, or at an absolute URL of the site.</summary>
        public Folder GetFolderByServerRelativeUrl(string serverRelativeUrl)
        {
            var url = serverRelativeUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? Uri.UnescapeDataString(new Uri(serverRelativeUrl).AbsolutePath)
                : serverRelativeUrl;
            return AllFolders().FirstOrDefault(f => f.ServerRelativeUrl.Equals(url.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
                ?? new Folder(null, url) { Parent = this, Missing = FileNotFound() };
        }

        public File GetFileById(Guid uniqueId)
        {
            return AllFolders().SelectMany(f => f.Files).FirstOrDefault(f => f.UniqueId == uniqueId)
                ?? new File { Parent = this, Missing = FileNotFound() };
        }

        private IEnumerable<Folder> AllFolders()
        {
            return Lists.SelectMany(l => l.RootFolder.AllFolders());
        }

        internal static ServerException FileNotFound()
        {
            return new ServerException("File Not Found.", "System.IO.FileNotFoundException");
        }
    }

    public class ListCollection : ClientObjectCollection<List>
    {
        public List GetByTitle(string title)
        {
            return Items.FirstOrDefault(l => l.Title.Equals(title, StringComparison.OrdinalIgnoreCase))
                ?? new List(this, title, false) { Missing = new ServerException("List '" + title + "' does not exist at site with URL '" + Site.Url + "'.", "System.ArgumentException") };
        }

        /// <summary>Lays out a list, or a document library, on the site.</summary>
        public List Add(string title, bool documentLibrary)
        {
            var list = new List(this, title, documentLibrary);
            Request(() => Items.Add(list));
            return list;
        }
    }

    public class List : ClientObject
    {
        internal readonly List<ListItem> Items = new List<ListItem>();
        private int lastId;

        internal List(ListCollection lists, string title, bool documentLibrary)
        {
            Parent = lists;
            Title = title;
            RootFolder = new Folder(this, Site.ServerRelativeUrl.TrimEnd('/') + (documentLibrary ? "/" : "/Lists/") + title) { Parent = this };
            Fields = new FieldCollection { Parent = this };
            // A new list starts with only these five fields, unlike SharePoint, which also gives
            // every list such columns as Created, Modified, Author and Editor.
            Fields.Items.AddRange(new[]
            {
                new Field("ID", "Counter"), new Field("Title", "Text"), new Field("ContentType", "Computed") { Sealed = true },
                new Field("ContentTypeId", "ContentTypeId") { Hidden = true, Sealed = true }, new Field("FileRef", "Lookup") { Hidden = true }
            });
            ContentTypes = new ContentTypeCollection { Parent = this };
        }

        public string Title { get; }
        public bool ForceCheckout { get; set; }
        public Folder RootFolder { get; }
        public FieldCollection Fields { get; }
        public ContentTypeCollection ContentTypes { get; }

        public ListItemCollection GetItems(CamlQuery query)
        {
            var items = new ListItemCollection { Parent = this };
            Request(() => items.Items.AddRange(query.Select(this)));
            return items;
        }

        public ListItem AddItem(ListItemCreationInformation parameters)
        {
            // The creation parameters are ignored, and their class is empty here, so a new item
            // can't be put in a folder or given a name, unlike SharePoint, where
            // ListItemCreationInformation carries FolderUrl, LeafName and UnderlyingObjectType.
            return new ListItem(this, this);
        }

        public ListItem GetItemById(string id)
        {
            return Items.FirstOrDefault(i => Convert.ToString(i["ID"]) == id)
                ?? new ListItem(this, this) { Missing = new ServerException("Item does not exist. It may have been deleted by another user.", "System.ArgumentException") };
        }

        /// <summary>Adds a new item to the list with the next ID; an item already in it stays as it is.</summary>
        internal void Save(ListItem item)
        {
            if (!Items.Contains(item))
            {
                item.FieldValues["ID"] = ++lastId;
                Items.Add(item);
            }
        }
    }

    public class ListItemCreationInformation
    {
    }

    public class ListItemCollection : ClientObjectCollection<ListItem>
    {
    }

    public class ListItem : ClientObject
    {
        private readonly Dictionary<string, object> changes = new Dictionary<string, object>();

        internal ListItem(List list, ClientObject parent)
        {
            ParentList = list;
            Parent = parent;
        }

        public List ParentList { get; }
        public File File { get; internal set; }
        public Dictionary<string, object> FieldValues { get; } = new Dictionary<string, object>();

        /// <summary>A saved value; a value set here is saved by the next Update.</summary>
        public object this[string fieldName]
        {
            get
            {
                object value;
                return FieldValues.TryGetValue(fieldName, out value) ? value : null;
            }
            set { changes[fieldName] = value; }
        }

        public void Update()
        {
            Request(() =>
            {
                var unknown = changes.Keys.FirstOrDefault(k => !ParentList.Fields.Any(f => f.InternalName == k));
                if (unknown != null)
                {
                    throw new ServerException("Column '" + unknown + "' does not exist. It may have been deleted by another user.", "System.ArgumentException");
                }
                foreach (var change in changes)
                {
                    FieldValues[change.Key] = change.Value;
                }
                changes.Clear();
                ParentList.Save(this);
            });
        }
    }

    public class FieldCollection : ClientObjectCollection<Field>
    {
        /// <summary>Lays out a field of the list.</summary>
        public Field Add(Field field)
        {
            field.Parent = this;
            Request(() => Items.Add(field));
            return field;
        }
    }

    public class Field : ClientObject
    {
        public Field(string internalName, string typeAsString)
        {
            InternalName = internalName;
            Title = internalName;
            TypeAsString = typeAsString;
        }

        public string InternalName { get; }
        public string Title { get; set; }
        public string TypeAsString { get; }
        public bool Hidden { get; internal set; }
        public bool Sealed { get; internal set; }
    }

    public class ContentTypeCollection : ClientObjectCollection<ContentType>
    {
        /// <summary>Lays out a document content type of the list.</summary>
        public ContentType Add(string name)
        {
            // Takes only a name and always derives the ID from the document content type, unlike
            // SharePoint, where Add takes a ContentTypeCreationInformation that can name the
            // parent type and an ID.
            var contentType = new ContentType { Parent = this, Name = name, Id = "0x010100" + Guid.NewGuid().ToString("N").ToUpperInvariant() };
            Request(() => Items.Add(contentType));
            return contentType;
        }
    }

    public class ContentType : ClientObject
    {
        public string Name { get; internal set; }
        public string Id { get; internal set; }
    }
}
