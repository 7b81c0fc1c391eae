// Stand-in for the SharePoint client object model (Microsoft.SharePoint.Client): folders and files of document libraries, with check-out and versions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.SharePoint.Client
{
    public enum CheckOutType { Online, Offline, None }

    public enum CheckinType { MinorCheckIn, MajorCheckIn, OverwriteCheckIn }

    public class Folder : ClientObject
    {
        private ListItem item;

        internal Folder(List library, string serverRelativeUrl)
        {
            Library = library;
            ServerRelativeUrl = serverRelativeUrl;
            Files = new FileCollection { Parent = this };
            Folders = new FolderCollection { Parent = this };
        }

        internal List Library { get; }
        public string Name => ServerRelativeUrl.Substring(ServerRelativeUrl.LastIndexOf('/') + 1);
        public string ServerRelativeUrl { get; }
        public FileCollection Files { get; }
        public FolderCollection Folders { get; }
        public ListItem ListItemAllFields => item ?? (item = new ListItem(Library, this));

        internal IEnumerable<Folder> AllFolders()
        {
            return new[] { this }.Concat(Folders.SelectMany(f => f.AllFolders()));
        }
    }

    public class FolderCollection : ClientObjectCollection<Folder>
    {
        /// <summary>Adds a sub-folder by name; a folder that exists is returned as it is.</summary>
        public Folder Add(string url)
        {
            var parent = (Folder)Parent;
            var folder = Items.FirstOrDefault(f => f.Name.Equals(url, StringComparison.OrdinalIgnoreCase));
            if (folder == null)
            {
                folder = new Folder(parent.Library, parent.ServerRelativeUrl + "/" + url) { Parent = this };
                Request(() => Items.Add(folder));
            }
            return folder;
        }
    }

    public class FileCreationInformation
    {
        public string Url { get; set; }
        public byte[] Content { get; set; }
        public Stream ContentStream { get; set; }
        public bool Overwrite { get; set; }
    }

    public class FileCollection : ClientObjectCollection<File>
    {
        /// <summary>Uploads a file into this folder, under the last part of the URL.</summary>
        public File Add(FileCreationInformation parameters)
        {
            var folder = (Folder)Parent;
            var file = new File { Parent = this, ServerRelativeUrl = folder.ServerRelativeUrl + "/" + parameters.Url.Substring(parameters.Url.LastIndexOf('/') + 1) };
            var content = parameters.Content;
            if (content == null)
            {
                var buffer = new MemoryStream();
                // The stream is read as soon as Add is called, whereas the real client model reads
                // it at ExecuteQuery, so there it must stay open until then.
                parameters.ContentStream.CopyTo(buffer);
                content = buffer.ToArray();
            }
            Request(() => file.Save(folder, Items.FirstOrDefault(f => f.Name.Equals(file.Name, StringComparison.OrdinalIgnoreCase)), content, parameters.Overwrite));
            return file;
        }
    }

    public class File : ClientObject
    {
        private byte[] content;

        public string CheckInComment { get; private set; }
        public CheckOutType CheckOutType { get; private set; }
        public long Length => content.LongLength;
        public int MajorVersion { get; private set; }
        public int MinorVersion { get; private set; }
        public string Name => ServerRelativeUrl.Substring(ServerRelativeUrl.LastIndexOf('/') + 1);
        public string ServerRelativeUrl { get; internal set; }
        public DateTime TimeCreated { get; private set; }
        public DateTime TimeLastModified { get; private set; }
        public string Title => ListItemAllFields["Title"] as string;
        public Guid UniqueId { get; private set; }
        public ListItem ListItemAllFields { get; private set; }

        /// <summary>Saves this file into the folder: as a new file (checked out in a library that forces it), or over the one there.</summary>
        internal void Save(Folder folder, File existing, byte[] newContent, bool overwrite)
        {
            var library = folder.Library;
            if (existing == null)
            {
                UniqueId = Guid.NewGuid();
                TimeCreated = DateTime.UtcNow;
                // A new file starts at version 0.1 whatever the library's versioning, whereas
                // SharePoint gives 1.0 where minor versions are off.
                MinorVersion = 1;
                CheckOutType = library.ForceCheckout ? CheckOutType.Online : CheckOutType.None;
                ListItemAllFields = new ListItem(library, library);
                ListItemAllFields.FieldValues["FileRef"] = ServerRelativeUrl;
                ListItemAllFields.FieldValues["FileDirRef"] = folder.ServerRelativeUrl;
                library.Save(ListItemAllFields);
                folder.Files.Items.Add(this);
            }
            else
            {
                if (!overwrite)
                {
                    throw new ServerException("A file with the name " + ServerRelativeUrl + " already exists.", "Microsoft.SharePoint.SPException");
                }
                if (library.ForceCheckout && existing.CheckOutType == CheckOutType.None)
                {
                    throw new ServerException("The file " + ServerRelativeUrl + " is not checked out. You must first check out this document before making changes.", "Microsoft.SharePoint.SPFileCheckOutException");
                }
                UniqueId = existing.UniqueId;
                TimeCreated = existing.TimeCreated;
                MajorVersion = existing.MajorVersion;
                MinorVersion = existing.MinorVersion;
                CheckOutType = existing.CheckOutType;
                CheckInComment = existing.CheckInComment;
                ListItemAllFields = existing.ListItemAllFields;
                // A new File object takes the old one's place, so an earlier File reference keeps
                // the old content, whereas a real File object is a handle that a fresh load reads
                // anew.
                folder.Files.Items[folder.Files.Items.IndexOf(existing)] = this;
            }
            ListItemAllFields.File = this;
            content = newContent;
            TimeLastModified = DateTime.UtcNow;
        }

        public void CheckOut()
        {
            Request(() => CheckOutType = CheckOutType.Online);
        }

        /// <summary>Checks the file in: a minor check-in raises the minor version, a major one the major version, an overwrite neither.</summary>
        public void CheckIn(string comment, CheckinType checkInType)
        {
            Request(() =>
            {
                if (CheckOutType == CheckOutType.None)
                {
                    throw new ServerException("The file \"" + ServerRelativeUrl + "\" is not checked out.", "Microsoft.SharePoint.SPFileCheckOutException");
                }
                if (checkInType == CheckinType.MinorCheckIn)
                {
                    MinorVersion++;
                }
                else if (checkInType == CheckinType.MajorCheckIn)
                {
                    MajorVersion++;
                    MinorVersion = 0;
                }
                CheckOutType = CheckOutType.None;
                CheckInComment = comment;
            });
        }

        /// <summary>The file's content as it was at ExecuteQuery, readable after the context is gone.</summary>
        public ClientResult<Stream> OpenBinaryStream()
        {
            var result = new ClientResult<Stream>();
            Request(() => result.Value = new MemoryStream(content, false));
            return result;
        }
    }
}
