// Stand-in for SharePoint's server object model (Microsoft.SharePoint), not SharePoint itself:
// lists with their fields, views, folders, items and attachments, held in memory. A view or a
// query selects the items of one folder (the root by default), up to its row limit; an unknown
// list, view or field throws, as SharePoint does.
using System;
using System.Collections.Generic;

namespace Microsoft.SharePoint
{
    public enum SPListTemplateType
    {
        GenericList = 100,
        Links = 103,
        PictureLibrary = 109,
        AssetLibrary = 851
    }

    public enum SPFieldType
    {
        Text,
        Integer,
        Boolean,
        URL,
        Calculated,
        Lookup
    }

    public class SPListCollection : SPNamedCollection<SPList>
    {
        readonly SPWeb web;

        internal SPListCollection(SPWeb web)
        {
            this.web = web;
        }

        public SPList Add(string title, SPListTemplateType templateType)
        {
            return Add(title, new SPList(web, title, templateType));
        }
    }

    public class SPList
    {
        readonly List<SPListItem> all = new List<SPListItem>();

        internal SPList(SPWeb web, string title, SPListTemplateType templateType)
        {
            ParentWeb = web;
            BaseTemplate = templateType;
            RootFolder = new SPFolder(title);
            Fields = new SPFieldCollection();
            Views = new SPViewCollection();
        }

        internal SPWeb ParentWeb { get; private set; }
        public SPListTemplateType BaseTemplate { get; private set; }
        public SPFolder RootFolder { get; private set; }
        public SPFieldCollection Fields { get; private set; }
        public SPViewCollection Views { get; private set; }

        // All items of all folders, folders left out.
        public SPListItemCollection Items
        {
            get { return new SPListItemCollection(all.FindAll(i => i.Folder == null)); }
        }

        public SPListItemCollection Folders
        {
            get { return new SPListItemCollection(all.FindAll(i => i.Folder != null)); }
        }

        public SPListItemCollection GetItems(SPView view)
        {
            return GetItems(new SPQuery(view));
        }

        public SPListItemCollection GetItems(SPQuery query)
        {
            var items = all.FindAll(i => i.ParentFolder == (query.Folder ?? RootFolder));
            if (query.RowLimit > 0 && items.Count > query.RowLimit)
            {
                items.RemoveRange((int)query.RowLimit, items.Count - (int)query.RowLimit);
            }
            return new SPListItemCollection(items);
        }

        // Adds an item to a folder, or to the root folder when none is given.
        public SPListItem AddItem(SPFolder folder = null)
        {
            // The item joins the list at once, unlike SharePoint, where an item from AddItem is
            // stored only when Update is called.
            return Add(folder, null);
        }

        public SPFolder AddFolder(string name)
        {
            return Add(null, new SPFolder(name)).Folder;
        }

        SPListItem Add(SPFolder parent, SPFolder folder)
        {
            var item = new SPListItem(this, all.Count + 1, parent ?? RootFolder, folder);
            all.Add(item);
            return item;
        }
    }

    public class SPFolder
    {
        internal SPFolder(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class SPListItemCollection : List<SPListItem>
    {
        internal SPListItemCollection(IEnumerable<SPListItem> items) : base(items)
        {
        }
    }

    public class SPListItem
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal SPListItem(SPList list, int id, SPFolder parentFolder, SPFolder folder)
        {
            ID = id;
            ParentFolder = parentFolder;
            Folder = folder;
            Fields = list.Fields;
            Attachments = new SPAttachmentCollection();
            Attachments.UrlPrefix = list.ParentWeb.Url + "/Lists/" + list.RootFolder.Name + "/Attachments/" + id + "/";
        }

        public int ID { get; private set; }
        internal SPFolder ParentFolder { get; private set; }
        // Null unless the item is a folder.
        public SPFolder Folder { get; private set; }
        public SPFieldCollection Fields { get; private set; }
        public SPAttachmentCollection Attachments { get; private set; }

        public string Name
        {
            get { return Folder != null ? Folder.Name : ID + "_.000"; }
        }

        // The field's value; null when none is set.
        public object this[string fieldName]
        {
            // Any name can be read or written whether or not the list has that field, with null
            // for unset ones, unlike SharePoint, which throws ArgumentException for a field the
            // list lacks.
            get
            {
                object value;
                values.TryGetValue(fieldName, out value);
                return value;
            }
            set { values[fieldName] = value; }
        }
    }

    // File names, each found under UrlPrefix.
    public class SPAttachmentCollection : List<string>
    {
        public string UrlPrefix { get; internal set; }
    }

    public class SPFieldCollection : SPNamedCollection<SPField>
    {
        public bool ContainsField(string name)
        {
            return Contains(name);
        }

        public SPField GetField(string name)
        {
            return this[name];
        }

        public void Add(string name, SPFieldType type)
        {
            Add(name, new SPField(type));
        }
    }

    public class SPField
    {
        internal SPField(SPFieldType type)
        {
            Type = type;
        }

        public SPFieldType Type { get; private set; }
    }

    public class SPViewCollection : SPNamedCollection<SPView>
    {
        public SPView Add(string name, uint rowLimit)
        {
            return Add(name, new SPView(rowLimit));
        }
    }

    public class SPView
    {
        internal SPView(uint rowLimit)
        {
            RowLimit = rowLimit;
        }

        public uint RowLimit { get; private set; }
    }

    public class SPQuery
    {
        public SPQuery()
        {
        }

        public SPQuery(SPView view)
        {
            // Only the row limit is copied, unlike SharePoint, whose SPQuery(SPView) also takes
            // the view's query and view fields.
            RowLimit = view.RowLimit;
        }

        public uint RowLimit { get; set; }
        public SPFolder Folder { get; set; }
    }

    // A URL field's value, stored as "url, description" with each comma of the URL doubled.
    public class SPFieldUrlValue
    {
        public SPFieldUrlValue(string fieldValue)
        {
            int p = fieldValue.IndexOf(", ");
            Url = (p < 0 ? fieldValue : fieldValue.Substring(0, p)).Replace(",,", ",");
            Description = p < 0 ? null : fieldValue.Substring(p + 2);
        }

        public string Url { get; private set; }
        public string Description { get; private set; }
    }
}
