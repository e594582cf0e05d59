// Stand-in for SharePoint's lists: SPList and its items, folders and forms, read from the content file.
// A discussion topic is a folder named after its Title; its replies name it in ParentFolderId.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public enum PAGETYPE
    {
        PAGE_DISPLAYFORM,
        PAGE_NEWFORM
    }

    public enum SPBasePermissions
    {
        AddListItems
    }

    public class SPList
    {
        internal XElement element;
        string itemName;

        internal SPList(SPWeb web, XElement element, string itemName)
        {
            ParentWeb = web;
            this.element = element;
            this.itemName = itemName;
        }

        public Guid ID { get { return new Guid(Content.Value(element, "id")); } }
        public string Title { get { return Content.Value(element, "title"); } }
        public SPWeb ParentWeb { get; private set; }
        public string ParentWebUrl { get { return ParentWeb.ServerRelativeUrl; } }
        public SPFolder RootFolder { get { return new SPFolder(Content.Value(element, "url"), null); } }
        internal string ServerRelativeUrl { get { return ParentWebUrl.TrimEnd('/') + "/" + RootFolder.Url; } }
        public SPListItemCollection Items { get { return new SPListItemCollection(this, element.Elements(itemName)); } }

        public Dictionary<PAGETYPE, SPForm> Forms
        {
            get
            {
                Dictionary<PAGETYPE, SPForm> forms = new Dictionary<PAGETYPE, SPForm>();
                forms[PAGETYPE.PAGE_DISPLAYFORM] = new SPForm(RootFolder.Url + "/DispForm.aspx");
                forms[PAGETYPE.PAGE_NEWFORM] = new SPForm(RootFolder.Url + "/NewForm.aspx");
                // Only the display and new forms are built, each from the root folder URL;
                // SharePoint's form collection holds every form the list has, the edit form
                // included.
                return forms;
            }
        }

        // The current user may add items when the list names the user among its contributors.
        public bool DoesUserHavePermissions(SPBasePermissions permissions)
        {
            string contributors = Content.Value(element, "contributors") ?? "";
            // The permissions argument is ignored and only the contributors attribute decides;
            // SharePoint checks the requested rights against the user's role assignments.
            return contributors.Split(';').Contains(ParentWeb.CurrentUser.LoginName);
        }

        // A list that names its readers is read by them and the system account alone.
        internal bool CanRead(string login)
        {
            string readers = Content.Value(element, "readers");
            return readers == null || login == SPSite.SystemAccount || readers.Split(';').Contains(login);
        }

        public SPListItem GetItemById(int id)
        {
            return Items.GetItemById(id);
        }

        public SPListItemCollection GetItems(SPQuery query)
        {
            string folderId = query.Folder == null ? "" : query.Folder.itemId;
            return new SPListItemCollection(this, element.Elements(itemName).Where(i => (Content.Value(i, "ParentFolderId") ?? "") == folderId));
        }

        internal string FieldValue(XElement item, string name)
        {
            string id = Content.Value(item, "ID");
            if (name == "Author")
            {
                string author = Content.Value(item, "Author");
                return author + ";#" + ParentWeb.SiteUsers.GetByID(int.Parse(author)).Name;
            }
            if (name == "FileRef")
            {
                string topic = Content.Value(item, "ParentFolderId");
                if (string.IsNullOrEmpty(topic))
                    return id + ";#" + ServerRelativeUrl + "/" + Content.Value(item, "Title");
                return id + ";#" + ServerRelativeUrl + "/" + Content.Value(GetItemById(int.Parse(topic)).element, "Title") + "/" + id + "_.000";
            }
            return Content.Value(item, name);
        }
    }

    public class SPListItem
    {
        internal XElement element;
        SPList list;

        internal SPListItem(SPList list, XElement element)
        {
            this.list = list;
            this.element = element;
        }

        public object this[string fieldName]
        {
            // Only the display name Created By is mapped to an internal name here; SharePoint
            // resolves any field by its display or internal name.
            get { return list.FieldValue(element, fieldName == "Created By" ? "Author" : fieldName); }
        }

        public SPFolder Folder
        {
            get { return new SPFolder(list.RootFolder.Url + "/" + Content.Value(element, "Title"), Content.Value(element, "ID")); }
        }
    }

    public class SPListItemCollection
    {
        SPList list;
        List<XElement> items;

        internal SPListItemCollection(SPList list, IEnumerable<XElement> items)
        {
            this.list = list;
            this.items = items.ToList();
        }

        public int Count { get { return items.Count; } }

        public SPListItem GetItemById(int id)
        {
            XElement item = items.FirstOrDefault(i => Content.Value(i, "ID") == id.ToString());
            if (item == null)
                throw new ArgumentException("Item does not exist. It may have been deleted by another user.");
            return new SPListItem(list, item);
        }
    }

    public class SPFolder
    {
        internal string itemId;

        internal SPFolder(string url, string itemId)
        {
            Url = url;
            this.itemId = itemId;
        }

        public string Url { get; private set; }
    }

    public class SPForm
    {
        internal SPForm(string url)
        {
            Url = url;
        }

        public string Url { get; private set; }
    }

    public class SPQuery
    {
        public SPFolder Folder { get; set; }
    }

    public class SPSiteDataQuery
    {
        public string ViewFields { get; set; }
        public string Lists { get; set; }
        public string Webs { get; set; }
        public string Query { get; set; }
        public uint RowLimit { get; set; }
    }
}
