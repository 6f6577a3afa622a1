// Stand-in for SharePoint CSOM / PnP written for this project: folders, files with versions and check-in/out, and attachments, held in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json;

namespace Microsoft.SharePoint.Client
{
    /// <summary>
    /// Holds a document library's folders, files and attachments in memory, imitating the client
    /// object model. A folder keeps its subfolders and files in lists. Adding a file by a path
    /// first creates any missing folders below the folder, and where the folder belongs to a list,
    /// a list item for each new folder and file. A file keeps its bytes with a major and a minor
    /// version number; when the list has versioning enabled, most version steps first copy the
    /// previous content into the history, from which a version can be restored as new content.
    /// Edits first check that the file exists and is either not checked out or checked out by the
    /// current user. A failed check reports through ClientRuntimeContext.Fail and leaves the file
    /// unchanged, while OpenBinaryDirect throws a WebException for a missing file instead.
    /// </summary>
    public enum CheckinType { MinorCheckIn = 0, MajorCheckIn = 1, OverwriteCheckIn = 2 }
    public enum CheckOutType { Online = 0, Offline = 1, None = 2 }
    public enum FileLevel { Published = 1, Draft = 2, Checkout = 255 }

    [JsonObject(MemberSerialization.OptIn, IsReference = true)]
    public class Folder : ClientObject
    {
        internal Folder() { }
        internal Folder(Web web, List list, string url) { Web = web; List = list; SiteColl = web.SiteColl; ServerRelativeUrl = url.TrimEnd('/'); }

        [JsonProperty] internal Site SiteColl;
        [JsonProperty] internal Web Web;
        [JsonProperty] internal List List;
        [JsonProperty] internal ListItem Item;
        [JsonProperty] internal List<Folder> FolderList = new List<Folder>();
        [JsonProperty] internal List<File> FileList = new List<File>();
        [JsonProperty] internal Dictionary<string, object> Props = new Dictionary<string, object>();
        [JsonProperty] public string ServerRelativeUrl { get; internal set; }
        [JsonProperty] public bool Exists { get; internal set; }
        [JsonProperty] public string WelcomePage { get; set; }
        [JsonProperty] public IList<ContentTypeId> UniqueContentTypeOrder { get; set; }
        internal override Site SiteRef => SiteColl;

        public string Name => ServerRelativeUrl.Substring(ServerRelativeUrl.LastIndexOf('/') + 1);
        public FileCollection Files => new FileCollection(this);
        public FolderCollection Folders => new FolderCollection(this);
        public PropertyValues Properties => new PropertyValues(Props);
        public ListItem ListItemAllFields => Item;
        /// <summary>
        /// Update does nothing in this stub, because properties such as WelcomePage take effect as
        /// soon as they are set. In CSOM it queues the folder's changes to be sent with the next
        /// ExecuteQuery.
        /// </summary>
        public void Update() { }

        public void DeleteObject()
        {
            if (Item != null) Item.DeleteObject();
            else Web.FindFolder(ServerRelativeUrl.Substring(0, ServerRelativeUrl.LastIndexOf('/')))?.FolderList.Remove(this);
        }

        bool Check()
        {
            if (!Exists) ClientRuntimeContext.Fail("File Not Found.", "System.IO.FileNotFoundException", -2147024894);
            return Exists;
        }

        internal Folder AddFolder(string url)
        {
            if (!Check()) return this;
            var path = Store.Path(url.StartsWith("/") ? url : ServerRelativeUrl + "/" + url).TrimEnd('/');
            if (!path.StartsWith(ServerRelativeUrl + "/", StringComparison.OrdinalIgnoreCase)) return Web.FindFolder(path) ?? this;
            var f = this;
            foreach (var part in path.Substring(ServerRelativeUrl.Length + 1).Split('/'))
            {
                var next = f.FolderList.FirstOrDefault(x => string.Equals(x.Name, part, StringComparison.OrdinalIgnoreCase));
                if (next == null)
                {
                    next = new Folder(Web, List, f.ServerRelativeUrl + "/" + part) { Exists = true };
                    f.FolderList.Add(next);
                    if (List != null)
                    {
                        var item = new ListItem(List, f.ServerRelativeUrl) { FolderObj = next };
                        item.Values["Title"] = part;
                        item.Values["ContentTypeId"] = "0x0120";
                        item.Update();
                    }
                }
                f = next;
            }
            return f;
        }

        internal File AddFile(string url, byte[] content, bool overwrite)
        {
            if (!Check()) return new File { SiteColl = SiteColl, FolderAt = this, Name = url, Exists = false };
            var slash = url.LastIndexOf('/');
            var folder = slash < 0 ? this : AddFolder(url.Substring(0, slash));
            var name = url.Substring(slash + 1);
            var file = folder.FileList.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
            if (file != null)
            {
                if (!overwrite) { ClientRuntimeContext.Fail($"A file with the name {file.ServerRelativeUrl} already exists.", "Microsoft.SharePoint.SPFileExistsException", -2130575257); return file; }
                file.Save(content, true);
                return file;
            }
            var minor = List?.EnableMinorVersions == true;
            file = new File { SiteColl = SiteColl, FolderAt = folder, Name = name, Exists = true, Content = content, Major = minor ? 0 : 1, Minor = minor ? 1 : 0, ModifiedBy = SiteColl.Current.Id };
            folder.FileList.Add(file);
            if (List != null)
            {
                var item = new ListItem(List, folder.ServerRelativeUrl) { FileObj = file };
                file.Item = item;
                if (List.EnableModeration) item.Values["_ModerationStatus"] = 2;
                item.Update();
                if (List.ForceCheckout) { file.CheckOut(); file.CheckedIn = false; }
            }
            return file;
        }
    }

    public class FolderCollection : ClientObjectCollection<Folder>
    {
        readonly Folder parent;
        internal FolderCollection(Folder parent) : base(parent.SiteColl, () => parent.FolderList) { this.parent = parent; }
        public Folder Add(string url) => parent.AddFolder(url);
    }

    [JsonObject(MemberSerialization.OptIn, IsReference = true)]
    public partial class File : ClientObject
    {
        [JsonProperty] internal Site SiteColl;
        [JsonProperty] internal Folder FolderAt;
        [JsonProperty] internal ListItem Item;
        [JsonProperty] internal byte[] Content = new byte[0];
        [JsonProperty] internal byte[] CheckedOutContent;
        [JsonProperty] internal int Major, Minor, ModifiedBy;
        [JsonProperty] internal int? CheckedOutBy;
        [JsonProperty] internal bool CheckedIn = true;
        [JsonProperty] internal List<FileVersion> History = new List<FileVersion>();
        [JsonProperty] public string Name { get; internal set; }
        [JsonProperty] public bool Exists { get; internal set; }
        internal override Site SiteRef => SiteColl;

        public string ServerRelativeUrl => (FolderAt?.ServerRelativeUrl ?? "") + "/" + Name;
        public ResourcePath ServerRelativePath => new ResourcePath { DecodedUrl = ServerRelativeUrl };
        public string Title => Item?["Title"] as string;
        public ListItem ListItemAllFields => Item ?? (Ok() ? null : new ListItem { SiteColl = SiteColl, ServerObjectIsNull = true });
        internal string VersionLabel => Major + "." + Minor;
        public CheckOutType CheckOutType => CheckedOutBy == null ? CheckOutType.None : CheckOutType.Online;
        public User CheckedOutByUser => CheckedOutBy == null ? null : SiteColl.Users.FirstOrDefault(u => u.Id == CheckedOutBy);
        public FileLevel Level => CheckedOutBy != null ? FileLevel.Checkout : Minor > 0 || Item?["_ModerationStatus"] is int m && m == 2 ? FileLevel.Draft : FileLevel.Published;
        public FileVersionCollection Versions => new FileVersionCollection(this);

        internal bool Ok()
        {
            if (Exists) return true;
            ClientRuntimeContext.Fail("File Not Found.", "System.IO.FileNotFoundException", -2147024894);
            return false;
        }

        bool Mine(bool needCheckout = true)
        {
            if (!Ok()) return false;
            if (CheckedOutBy == null && (!needCheckout || FolderAt.List?.ForceCheckout != true)) return true;
            if (CheckedOutBy == SiteColl.Current.Id) return true;
            ClientRuntimeContext.Fail(CheckedOutBy == null ? $"The file \"{ServerRelativeUrl}\" is not checked out." : $"The file \"{ServerRelativeUrl}\" is checked out for editing by another user.", "Microsoft.SharePoint.SPFileCheckOutException", -2147024809);
            return false;
        }

        void Snapshot()
        {
            if (FolderAt.List?.EnableVersioning == true)
                History.Add(new FileVersion { SiteColl = SiteColl, ID = Major * 512 + Minor, VersionLabel = VersionLabel, Created = DateTime.Now, CreatedById = ModifiedBy, Content = Content });
        }

        /// <summary>New content: the last one goes to the history and the version number goes up (a minor step where the library keeps drafts).</summary>
        internal void Save(byte[] content, bool bump)
        {
            if (!Mine()) return;
            if (bump && CheckedOutBy == null)
            {
                Snapshot();
                if (FolderAt.List?.EnableMinorVersions == true) Minor++; else { Major++; Minor = 0; }
            }
            Content = content;
            ModifiedBy = SiteColl.Current.Id;
            Item?.Update();
        }

        public void CheckOut()
        {
            if (!Ok()) return;
            if (CheckedOutBy != null && CheckedOutBy != SiteColl.Current.Id) { Mine(); return; }
            CheckedOutBy = SiteColl.Current.Id;
            CheckedOutContent = Content;
        }

        public void UndoCheckOut()
        {
            if (!Mine() || CheckedOutBy == null) return;
            Content = CheckedOutContent ?? Content;
            CheckedOutBy = null;
        }

        /// <summary>
        /// The comment argument is ignored in this stub, whereas SharePoint stores it as the
        /// check-in comment of the new version.
        /// </summary>
        public void CheckIn(string comment, CheckinType checkInType)
        {
            if (!Mine()) return;
            if (CheckedOutBy == null) { ClientRuntimeContext.Fail($"The file \"{ServerRelativeUrl}\" is not checked out.", "Microsoft.SharePoint.SPFileCheckOutException", -2147024809); return; }
            CheckedOutBy = null;
            CheckedOutContent = null;
            var first = !CheckedIn;
            CheckedIn = true;
            if (checkInType == CheckinType.OverwriteCheckIn || first && (checkInType == CheckinType.MinorCheckIn || Minor == 0)) { Item?.Update(); return; }
            if (!first) Snapshot();
            if (checkInType == CheckinType.MinorCheckIn && FolderAt.List?.EnableMinorVersions == true) Minor++;
            else { Major++; Minor = 0; if (Item != null && FolderAt.List.EnableModeration) Item.Values["_ModerationStatus"] = 2; }
            Item?.Update();
        }

        /// <summary>
        /// The comment argument is ignored here as well, whereas SharePoint keeps it with the
        /// published version.
        /// </summary>
        public void Publish(string comment)
        {
            if (!Mine(false) || Minor == 0) return;
            Snapshot();
            Major++; Minor = 0;
            if (Item != null) Item.Values["_ModerationStatus"] = FolderAt.List.EnableModeration ? 2 : 0;
            Item?.Update();
        }

        public void Approve(string comment)
        {
            if (!Ok() || Item == null) return;
            Item.Values["_ModerationStatus"] = 0;
        }

        public void SaveBinary(FileSaveBinaryInformation parameters) => Save(parameters.Bytes(), true);

        public ClientResult<Stream> OpenBinaryStream() => new ClientResult<Stream>(Ok() ? new MemoryStream(Content, false) : new MemoryStream());

        public static FileInformation OpenBinaryDirect(ClientContext context, string serverRelativeUrl)
        {
            var file = context.Web.GetFileByServerRelativeUrl(serverRelativeUrl);
            if (!file.Exists) throw new WebException("The remote server returned an error: (404) Not Found.");
            return new FileInformation { Stream = new MemoryStream(file.Content, false) };
        }

        public void DeleteObject()
        {
            if (!Ok()) return;
            if (Item != null) Item.DeleteObject(); else FolderAt.FileList.Remove(this);
        }

    }

    public class ResourcePath
    {
        public string DecodedUrl { get; set; }
    }

    public class FileInformation : IDisposable
    {
        public Stream Stream { get; internal set; }
        public void Dispose() => Stream?.Dispose();
    }

    public class FileCreationInformation
    {
        public string Url { get; set; }
        public byte[] Content { get; set; }
        public Stream ContentStream { get; set; }
        public bool Overwrite { get; set; }

        internal byte[] Bytes()
        {
            if (Content != null) return Content;
            var ms = new MemoryStream();
            ContentStream?.CopyTo(ms);
            return ms.ToArray();
        }
    }

    public class FileSaveBinaryInformation
    {
        public Stream ContentStream { get; set; }

        internal byte[] Bytes() => new FileCreationInformation { ContentStream = ContentStream }.Bytes();
    }

    public class FileCollection : ClientObjectCollection<File>
    {
        readonly Folder folder;
        internal FileCollection(Folder folder) : base(folder.SiteColl, () => folder.FileList) { this.folder = folder; }

        public File Add(FileCreationInformation parameters)
        {
            var url = Store.Path(parameters.Url);
            if (url.StartsWith("/"))
            {
                if (!url.StartsWith(folder.ServerRelativeUrl + "/", StringComparison.OrdinalIgnoreCase))
                {
                    var slash = url.LastIndexOf('/');
                    var target = folder.Web.FindFolder(url.Substring(0, slash));
                    if (target == null) { ClientRuntimeContext.Fail("File Not Found.", "System.IO.FileNotFoundException", -2147024894); return new File { Exists = false, SiteColl = folder.SiteColl }; }
                    return target.AddFile(url.Substring(slash + 1), parameters.Bytes(), parameters.Overwrite);
                }
                url = url.Substring(folder.ServerRelativeUrl.Length + 1);
            }
            return folder.AddFile(url, parameters.Bytes(), parameters.Overwrite);
        }
    }

    [JsonObject(MemberSerialization.OptIn, IsReference = true)]
    public class FileVersion : ClientObject
    {
        [JsonProperty] internal Site SiteColl;
        [JsonProperty] internal int CreatedById;
        [JsonProperty] internal byte[] Content;
        [JsonProperty] public int ID { get; internal set; }
        [JsonProperty] public string VersionLabel { get; internal set; }
        [JsonProperty] public DateTime Created { get; internal set; }
        public bool IsCurrentVersion => false;
        public int Size => Content.Length;
        public User CreatedBy => SiteColl.Users.FirstOrDefault(u => u.Id == CreatedById);
        internal override Site SiteRef => SiteColl;
    }

    public class FileVersionCollection : ClientObjectCollection<FileVersion>
    {
        readonly File file;
        internal FileVersionCollection(File file) : base(file.SiteColl, () => file.History) { this.file = file; }

        /// <summary>Makes an earlier version's content the current one, as a new version.</summary>
        public void RestoreByLabel(string versionlabel)
        {
            var v = file.History.FirstOrDefault(x => x.VersionLabel == versionlabel);
            if (v == null) { ClientRuntimeContext.Fail("Version not found.", "System.ArgumentException", -2147024809); return; }
            file.Save(v.Content, true);
        }
    }

    public class Attachment : ClientObject
    {
        readonly ListItem item;
        internal Attachment(ListItem item, string name) { this.item = item; FileName = name; }
        public string FileName { get; }
        public string ServerRelativeUrl => item.List.Root.ServerRelativeUrl + "/Attachments/" + item.Id + "/" + FileName;
        public void DeleteObject() => item.Attachments.RemoveAll(a => a.Key == FileName);
    }

    public class AttachmentCreationInformation
    {
        public string FileName { get; set; }
        public Stream ContentStream { get; set; }
    }

    public class AttachmentCollection : ClientObjectCollection<Attachment>
    {
        readonly ListItem item;
        internal AttachmentCollection(ListItem item) : base(item.SiteColl, () => item.Attachments.Select(a => new Attachment(item, a.Key))) { this.item = item; }

        public Attachment Add(AttachmentCreationInformation attachmentCreationInfo)
        {
            var ms = new MemoryStream();
            attachmentCreationInfo.ContentStream?.CopyTo(ms);
            item.Attachments.RemoveAll(a => a.Key == attachmentCreationInfo.FileName);
            item.Attachments.Add(new KeyValuePair<string, byte[]>(attachmentCreationInfo.FileName, ms.ToArray()));
            return new Attachment(item, attachmentCreationInfo.FileName);
        }
    }
}
