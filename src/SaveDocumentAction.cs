/*
 * Registers a SharePoint upload action with the host and, when run, saves each generated document
 * into a SharePoint document library. The constructor deletes and re-creates the rows that
 * describe the connector's business-unit settings and the action's input attributes. Run builds
 * one settings object from those stored defaults, the action inputs and the wizard metadata, then
 * opens a single ClientContext for the whole batch. For each document, UploadDocumentContent
 * resolves the target library and folder, checks out an existing file when the library forces
 * checkout, and uploads with overwrite. It then applies the content type and metadata and can
 * check the file in.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Web.UI.WebControls;
using Intelledox.Action;
using Intelledox.Controller;
using Intelledox.Model;
using Intelledox.QAWizard;
using Intelledox.QAWizard.Design;
using Microsoft.SharePoint.Client;
using File = Microsoft.SharePoint.Client.File;

#endregion

namespace MicrosoftSharePointConnector
{
    public partial class SaveDocumentAction : ActionProvider
    {
        /// <summary>
        /// Identifier for this action type; ActionTypeID returns it, and the constructor uses it as
        /// the RoutingTypeId in its delete statements and registrations.
        /// </summary>
        private Guid _ActionTypeId = new Guid("EED0C84A-086E-4898-92AE-8FE64A3BA390");

        private string _ActionName = "Save to SharePoint Document Library";
        
        /// <summary>
        /// Groups the connector's business-unit settings; every m_Setting* element below is
        /// registered under it and looked up through it in GetConnectorSettings.
        /// </summary>
        private Guid m_SettingsType = new Guid("A0A94217-548F-49B3-9899-9E52DFB7E671");
        /// <summary>
        /// The m_Setting* keys index the stored settings dictionary, so each one must be registered
        /// in the constructor before GetConnectorSettings reads it with the indexer.
        /// </summary>
        private Guid m_SettingDefaultSiteUrl = new Guid("205DAD5C-35AF-497C-BD98-02F8789AFEDE");
        private Guid m_SettingDefaultDocLibrary = new Guid("6484FE69-2568-4E0B-87F5-1A835F0D23E4");
        private Guid m_SettingDefaultUsername = new Guid("0573BE8A-E6F7-46F3-A519-97F0140F4D65");
        private Guid m_SettingDefaultPassword = new Guid("01A34428-E6F4-4B75-A36C-37D40F27263D");
        private Guid m_SettingDefaultDomain = new Guid("1B1AE8DF-35FB-4061-9860-908F4E0558CA");
        private Guid m_SettingDefaultVersion = new Guid("BBE188C9-7B85-402E-822C-E2796D9BAD3B");
        private Guid m_SettingTermStoreCulture = new Guid("E8EB65E8-4B51-4C51-877F-D68809A09E26");
        private Guid m_SettingTermStoreCreateMissing = new Guid("3a0a5230-69b7-47c7-9de8-46ec7525a1c6");
        private Guid m_SettingDebugMode = new Guid("D35C6323-05BD-40F8-95D7-039B302FCBB7");
        
        /// <summary>
        /// The m_Attribute* keys are compared against ElementTypeId of each action input in
        /// GetConnectorSettings; an input whose id matches none of them is ignored.
        /// </summary>
        private Guid m_AttributeSiteUrl = new Guid("27593004-C160-43E9-9DA8-29920B323B7F");
        private Guid m_AttributeDocLibrary = new Guid("8C92E376-9DEF-41EE-AFC9-DD1C62731FBE");
        private Guid m_AttributeUsername = new Guid("5D9F2B76-DC72-43CC-BDC1-B6DD474C402D");
        private Guid m_AttributePassword = new Guid("817AA4A0-8833-48DC-9B9A-4948EFAFBD9A");
        private Guid m_AttributeDomain = new Guid("25CDF5BF-6BB9-468A-A35D-6C6ACC52A279");
        private Guid m_AttributeVersion = new Guid("9BD9DA3B-B39E-431C-86AB-469CFD0A1190");
        private Guid m_AttributeFolder = new Guid("D2843291-DF30-4D82-BB85-10D941FC21F9");
        private Guid m_AttributeCreateFolder = new Guid("89E6FCE7-0703-4ECA-8756-1FEDD76F5DA9");
        private Guid m_AttributeContentType = new Guid("BF3DB56B-4944-4FA4-8F71-3ACF27482BCF");
        private Guid m_AttributeCheckIn = new Guid("56843584-7516-4459-b74b-087c07a93a27");
        private Guid m_AttributeCheckInType = new Guid("1ada7c65-0fcc-437b-a778-84581dd5f0b7");
        private Guid m_AttributeCheckInComment = new Guid("8e525151-c260-420b-9d82-c58fb9e98e3e");
        private Guid m_AttributeMetadataItem = new Guid("C68B0EC0-1138-4BCC-9A98-C8CC829CEAAF");
        /// <summary>
        /// When present, this action input overrides the business-unit Create Missing Terms
        /// setting.
        /// </summary>
        private Guid m_AttributeCreateMissingTerm = new Guid("8ce01dda-e97f-4e8c-92ab-fbe4ac4531e6");

        #region Constructors and Destructors

        public SaveDocumentAction()
        {
            // Clearing the settings and routing rows first means each construction re-registers a
            // fresh definition instead of adding to an existing one; child element rows are
            // removed before their type rows.
            var deleteSQL = new[]
            {
                string.Format("DELETE FROM ConnectorSettings_ElementType WHERE ConnectorSettingsTypeId = '{0}'", m_SettingsType),
                string.Format("DELETE FROM ConnectorSettings_Type WHERE ConnectorSettingsTypeId = '{0}'", m_SettingsType),
                string.Format("DELETE FROM Routing_ElementType WHERE RoutingTypeId = '{0}'", ActionTypeID()),
                string.Format("DELETE FROM Routing_Type WHERE RoutingTypeId = '{0}'", ActionTypeID())
            };
            ConnectorHelper.ExecuteNonQueryCommandText(deleteSQL);

            // The numbers passed after the secret flag give the display order 0 to 8; the last
            // argument is the default value shown for each setting.
            RegisterConnectorSettingsType(m_SettingsType, "SharePoint");
            RegisterConnectorSettingsElementType(m_SettingDefaultSiteUrl, m_SettingsType, "Default Site URL", false, 0, "https://{name}.sharepoint.com");
            RegisterConnectorSettingsElementType(m_SettingDefaultDocLibrary, m_SettingsType, "Default Document Library", false, 1, "Shared Documents");
            RegisterConnectorSettingsElementType(m_SettingDefaultUsername, m_SettingsType, "Default Username", false, 2, null);
            RegisterConnectorSettingsElementType(m_SettingDefaultPassword, m_SettingsType, "Default Password", true, 3, null);
            RegisterConnectorSettingsElementType(m_SettingDefaultDomain, m_SettingsType, "Default Domain", false, 4, null);
            RegisterConnectorSettingsElementType(m_SettingDefaultVersion, m_SettingsType, "Default Version [2010|2013|online]", false, 5, "online");
            RegisterConnectorSettingsElementType(m_SettingTermStoreCulture, m_SettingsType, "Taxonomy Term Store Culture", false, 6, "en-US");
            RegisterConnectorSettingsElementType(m_SettingTermStoreCreateMissing, m_SettingsType, "Create Missing Terms [true|false]", false, 7, "false");
            RegisterConnectorSettingsElementType(m_SettingDebugMode, m_SettingsType, "Debug Mode [true|false]", false, 8, "false");
            
            // Each attribute is registered against the same action type id that Run is dispatched
            // by; the metadata element may appear many times, and GetConnectorSettings reads every
            // occurrence.
            RegisterActionType(ActionTypeID(), _ActionName, false);
            RegisterActionAttribute(ActionTypeID(), m_AttributeSiteUrl, "Site URL", 1, false);
            RegisterActionAttribute(ActionTypeID(), m_AttributeDocLibrary, "Document Library", 1, false);
            RegisterActionAttribute(ActionTypeID(), m_AttributeUsername, "Username", 1, false);
            RegisterActionAttribute(ActionTypeID(), m_AttributePassword, "Password", 1, false);
            RegisterActionAttribute(ActionTypeID(), m_AttributeDomain, "Domain", 1, false);
            RegisterActionAttribute(ActionTypeID(), m_AttributeVersion, "Sharepoint Version [2010|2013|online]", 1, false);
            RegisterActionAttribute(ActionTypeID(), m_AttributeFolder, "Folder", 1, false);
            RegisterActionAttribute(ActionTypeID(), m_AttributeCreateFolder, "Create Folder [true|false]", 1, false);
            RegisterActionAttribute(ActionTypeID(), m_AttributeContentType, "Content Type", 1, true);
            RegisterActionAttribute(ActionTypeID(), m_AttributeCheckIn, "Check-in [true|false]", 1, false);
            RegisterActionAttribute(ActionTypeID(), m_AttributeCheckInComment, "Check-in Comment", 1, false);
            RegisterActionAttribute(ActionTypeID(), m_AttributeCheckInType, "Check-in Type [minor|major|overwrite]", 1, false);
            RegisterActionAttribute(ActionTypeID(), m_AttributeMetadataItem, "Metadata Element [name=value]", 0, false);
            RegisterActionAttribute(ActionTypeID(), m_AttributeCreateMissingTerm, "Create Missing Term [true|false]", 1, false);
        }

        #endregion

        #region Public Methods and Operators

        public override Guid ActionTypeID()
        {
            return _ActionTypeId;
        }

        public override WebControl CustomUI(ActionProperties properties)
        {
            return null;
        }
        
        public override ActionResult Run(ActionProperties properties)
        {
            // Starts as Failure so only a pass through every document without an exception reports
            // Success.
            var result = new ActionResult { Result = ActionResultType.Failure };

            // Settings are read before the try block, so an error while reading them leaves this
            // method instead of becoming a failure message.
            var settings = GetConnectorSettings(properties);
            if (settings.DebugMode)
            {
                ConnectorHelper.LogInfoMessage("---Begin Microsoft SharePoint Connector Debug Messages---", properties.Wizard);
            }
            
            try
            {
                // One context and one credential set serve all documents in the batch.
                using (var context = new ClientContext(settings.SiteUrl))
                {
                    // The value is in milliseconds, about 16.7 minutes per request.
                    context.RequestTimeout = 1000000;
                    ConnectorHelper.SetSharePointCredentials(context, settings);

                    var web = context.Web;
                    // This first round trip contacts the site before any document is read, so a
                    // bad site URL or credential fails here.
                    context.Load(web);
                    context.ExecuteQuery();
                    context.Load(context.Web,w => w.Title);
                    // An exception on any document stops the loop; documents uploaded before it
                    // stay in SharePoint, but the whole action reports Failure.
                    foreach (var document in properties.Documents)
                    {
                        using (var stream = properties.GetDocumentStream(document))
                        {
                            // The file name is the display name with the extension appended as is,
                            // for example "Letter" and ".docx" give "Letter.docx".
                            this.UploadDocumentContent(context, settings, stream, document.DisplayName + document.Extension, properties);
                        }
                    }
                }
                result.Result = ActionResultType.Success;
            }
            catch (Exception ex)
            {
                result.Result = ActionResultType.Failure;
                // The exception text and its type name are handed back to the host as a message
                // instead of being rethrown.
                properties.AddMessage(ex.Message, ex.GetType().FullName);
            }
            // The end marker is written whether the run succeeded or failed, so debug log entries
            // stay bracketed.
            if (settings.DebugMode)
            {
                ConnectorHelper.LogInfoMessage("---End Microsoft SharePoint Connector Debug Messages---", properties.Wizard);
            }

            return result;
        }

        public override bool SupportsRun()
        {
            return true;
        }

        public override bool SupportsUI()
        {
            return false;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Builds the effective settings in three layers: business-unit defaults, then action
        /// inputs that replace them, then wizard metadata that fills only metadata keys not already
        /// set by inputs.
        /// </summary>
        private ConnectorHelper.ConnectorSettings GetConnectorSettings(ActionProperties properties)
        {
            var result = new ConnectorHelper.ConnectorSettings();
            var types = ConnectorSettingsElementTypeController.GetConnectorSettingsElementTypes(properties.BusinessUnitGuid, m_SettingsType);
            // bool.TryParse writes false when the text is not a boolean, so a blank or misspelled
            // value turns the flag off.
            bool.TryParse(types[m_SettingDebugMode].ElementValue, out result.DebugMode);
            result.SiteUrl = types[m_SettingDefaultSiteUrl].ElementValue;
            result.DocumentLibrary = types[m_SettingDefaultDocLibrary].ElementValue;
            result.Username = types[m_SettingDefaultUsername].ElementValue;
            result.Password = types[m_SettingDefaultPassword].ElementValue;
            result.Domain = types[m_SettingDefaultDomain].ElementValue;
            result.Version = types[m_SettingDefaultVersion].ElementValue;
            result.TermStoreCulture = types[m_SettingTermStoreCulture].ElementValue;
            bool.TryParse(types[m_SettingTermStoreCreateMissing].ElementValue, out result.CreateMissingTerms);


            // When the same attribute appears more than once, the last input wins, except for
            // metadata entries, where the first value for a key is kept.
            foreach (var item in properties.ActionInputs)
            {
                if (item.ElementTypeId == m_AttributeSiteUrl)
                {
                    result.SiteUrl = item.OutputValue;
                }
                else if (item.ElementTypeId == m_AttributeDocLibrary)
                {
                    result.DocumentLibrary = item.OutputValue;
                }
                else if (item.ElementTypeId == m_AttributeUsername)
                {
                    result.Username = item.OutputValue;
                }
                else if (item.ElementTypeId == m_AttributePassword)
                {
                    result.Password = item.OutputValue;
                }
                else if (item.ElementTypeId == m_AttributeDomain)
                {
                    result.Domain = item.OutputValue;
                }
                else if (item.ElementTypeId == m_AttributeVersion)
                {
                    result.Version = item.OutputValue;
                }
                else if (item.ElementTypeId == m_AttributeFolder)
                {
                    result.Folder = item.OutputValue;
                }
                else if (item.ElementTypeId == m_AttributeCreateFolder)
                {
                    // A value that does not parse sets CreateFolder to false.
                    bool.TryParse(item.OutputValue, out result.CreateFolder);
                }
                else if (item.ElementTypeId == m_AttributeContentType)
                {
                    result.ContentType = item.OutputValue;
                }
                else if (item.ElementTypeId == m_AttributeCheckIn)
                {
                    bool.TryParse(item.OutputValue, out result.CheckIn);
                }
                else if (item.ElementTypeId == m_AttributeCheckInType)
                {
                    if (!string.IsNullOrWhiteSpace(item.OutputValue))
                    {
                        // Matching ignores case and surrounding spaces: "minor" or "0" gives a
                        // minor check-in and "overwrite" or "2" an overwrite. Any other non-blank
                        // text, such as "major" or "1", gives a major check-in, and a blank value
                        // leaves the type unchanged.
                        switch (item.OutputValue.Trim().ToLower())
                        {
                            case "minor":
                            case "0":
                                result.SPCheckInType = CheckinType.MinorCheckIn;
                                break;
                            case "overwrite":
                            case "2":
                                result.SPCheckInType = CheckinType.OverwriteCheckIn;
                                break;
                            default:
                                result.SPCheckInType = CheckinType.MajorCheckIn;
                                break;
                        }
                    }
                }
                else if (item.ElementTypeId == m_AttributeCheckInComment)
                {
                    result.CheckInComment = item.OutputValue;
                }
                else if (item.ElementTypeId == m_AttributeMetadataItem)
                {
                    // Values without "=" are skipped. Splitting into at most two parts keeps later
                    // equals signs in the value, so "Title = a=b" gives key "Title" and value
                    // "a=b".
                    if (!string.IsNullOrWhiteSpace(item.OutputValue) && item.OutputValue.Contains("="))
                    {
                        var attParts = item.OutputValue.Split(new []{"="}, 2 , StringSplitOptions.None);
                        if (!result.Metadata.ContainsKey(attParts[0].Trim()))
                        {
                            result.Metadata.Add(attParts[0].Trim(), attParts[1].Trim());
                        }
                    }
                }
                else if (item.ElementTypeId == m_AttributeCreateMissingTerm)
                {
                    // Like the other booleans, a value that does not parse turns term creation off
                    // even if the business-unit default was true.
                    bool.TryParse(item.OutputValue, out result.CreateMissingTerms);
                }
            }

            // Wizard metadata only fills keys that no action input supplied; an id such as
            // "Field:extra" is reduced to its part before the first colon, "Field".
            foreach (var metadata in properties.Wizard.Metadata)
            {
                var metaField = metadata.ID.Trim();

                if (metaField.Contains(":"))
                    metaField = metaField.Split(new []{":"}, 2, StringSplitOptions.None)[0].Trim();
                if (!result.Metadata.ContainsKey(metaField))
                {
                    result.Metadata.Add(metaField, metadata.Value.ToString().Trim());
                }
            }

            // Removing leading and trailing slashes keeps later joins and the prefix match below
            // free of double slashes.
            result.SiteUrl = result.SiteUrl.Trim('/');

            // A version of "2007" is handled exactly as "2010", which selects the byte-array
            // upload path in UploadDocumentContent.
            if (result.Version.Equals("2007"))
            {
                result.Version = "2010";
            }

            if (string.IsNullOrWhiteSpace(result.DocumentLibrary) && !string.IsNullOrWhiteSpace(result.Folder))
            {
                if (result.Folder.StartsWith(result.SiteUrl))
                {
                    result.Folder = result.Folder.Replace(result.SiteUrl, "");
                }
                result.Folder = result.Folder.TrimStart('/');
                var folderParts = result.Folder.Split(new []{ '/' }, StringSplitOptions.RemoveEmptyEntries);
                result.DocumentLibrary = folderParts[0];
                if (folderParts.Length > 1)
                    result.Folder = string.Join("/", folderParts, 1, folderParts.Length - 1);
                else result.Folder = string.Empty;
            }
            return result;
        }

        /// <summary>
        /// Uploads one stream as filename and returns the uploaded file. The library is looked up
        /// by its title, and the steps run in order: optional checkout, upload, content type,
        /// metadata, check-in.
        /// </summary>
        private File UploadDocumentContent(ClientContext context, ConnectorHelper.ConnectorSettings settings, Stream contentStream, string filename, ActionProperties properties)
        {
            var sharedDocuments = context.Web.Lists.GetByTitle(settings.DocumentLibrary);
            // Loads the root folder URL used to build the file path and the ForceCheckout flag
            // that decides whether an existing file must be checked out first.
            context.Load(sharedDocuments, l => l.Title, l => l.RootFolder.ServerRelativeUrl, l => l.ForceCheckout, l => l.RootFolder);
            context.ExecuteQuery();


            var currentFileUrl = string.Empty;
            
            if (!string.IsNullOrEmpty(settings.Folder))
            {
                // Backslashes in the folder become slashes. For example, root "/sites/a/Shared
                // Documents", folder "Reports\Q1" and "Letter.docx" give "/sites/a/Shared
                // Documents/Reports/Q1/Letter.docx".
                currentFileUrl = string.Join("/", new[] {sharedDocuments.RootFolder.ServerRelativeUrl.TrimEnd('/'), settings.Folder.Replace("\\", "/"), filename});
            }
            else
            {
                currentFileUrl = string.Join("/", new[] {sharedDocuments.RootFolder.ServerRelativeUrl.TrimEnd('/'), filename});
            }

            // In a library that forces checkout, an existing file is checked out before it is
            // overwritten; a new file needs no checkout.
            if (sharedDocuments.ForceCheckout)
            {
                File checkout;
                if (FileExists(sharedDocuments, currentFileUrl, out checkout))
                {
                    checkout.CheckOut();
                    context.Load(checkout);
                    context.ExecuteQuery();
                }
            }
            
            var file = new FileCreationInformation();
            
            // The whole document is buffered in memory and rewound so it can be sent from the
            // start in either form below.
            var mStream = new MemoryStream();
            contentStream.CopyTo(mStream);
            mStream.Seek(0, SeekOrigin.Begin);
            // For version "2010", in any letter case, the content goes as a byte array; every
            // other version streams it.
            if (settings.Version.Equals("2010", StringComparison.OrdinalIgnoreCase))
            {
                file.Content = mStream.ToArray();
            }
            else
            {
                file.ContentStream = mStream;
            }

            file.Url = currentFileUrl;
            // Overwrite lets a second run with the same name replace the earlier file.
            file.Overwrite = true;

            FileCollection destinationFiles = null;
            if (string.IsNullOrWhiteSpace(settings.Folder))
            {
                destinationFiles = sharedDocuments.RootFolder.Files;
            }
            else
            {
                // GetSharePointFolder walks the folder path segment by segment and, when
                // CreateFolder is true, creates missing segments.
                var folder = GetSharePointFolder(context, sharedDocuments, settings.Folder, settings.CreateFolder);
                if (folder != null)
                    destinationFiles = folder.Files;
                else throw new ApplicationException("SharePoint Folder not found '" + settings.Folder + "'.");
            }

            var uploadFile = destinationFiles.Add(file);


            if (settings.DebugMode)
            {
                ConnectorHelper.LogInfoMessage("About to upload document '" + filename + "' to SharePoint", properties.Wizard);
            }

            // The upload happens on this round trip; the file must exist on the server before its
            // list item fields can be changed below.
            context.Load(destinationFiles);
            context.Load(uploadFile);
            context.ExecuteQuery();

            if (!string.IsNullOrWhiteSpace(settings.ContentType))
            {
                if (settings.DebugMode)
                {
                    ConnectorHelper.LogInfoMessage("Setting content type to '" + settings.ContentType + "'...", properties.Wizard);
                }

                // The content type is matched by name, ignoring case, among the library's content
                // types. When none matches, the message is logged even outside debug mode and the
                // upload continues without it.
                var ct = GetContentType(context, sharedDocuments, settings.ContentType);
                if (ct != null)
                {
                    uploadFile.ListItemAllFields["ContentTypeId"] = ct.Id.ToString();
                    if (settings.DebugMode)
                    {
                        ConnectorHelper.LogInfoMessage("About to save content type...", properties.Wizard);
                    }
                    uploadFile.ListItemAllFields.Update();
                    context.Load(uploadFile);
                    context.ExecuteQuery();
                    if (settings.DebugMode)
                    {
                        ConnectorHelper.LogInfoMessage("Save completed.", properties.Wizard);
                    }
                }
                else
                {
                    ConnectorHelper.LogInfoMessage("SharePoint Content type '" + settings.ContentType + "' not found.", properties.Wizard);
                }
            }

            if (settings.Metadata != null && settings.Metadata.Count > 0)
            {
                if (settings.DebugMode)
                {
                    ConnectorHelper.LogInfoMessage("Setting metadata...", properties.Wizard);
                }
                
                // Metadata is written after the content type so fields that belong to that content
                // type exist on the item.
                ConnectorHelper.SetMetadataFields(context, uploadFile.ListItemAllFields, settings, properties.Wizard);
            }

            // Check-in runs last so the checked-in version includes the content type and metadata
            // changes.
            if (settings.CheckIn)
            {
                if (settings.DebugMode)
                {
                    ConnectorHelper.LogInfoMessage("About to check in document...", properties.Wizard);
                }
                uploadFile.CheckIn(settings.CheckInComment, settings.SPCheckInType);
                context.Load(uploadFile);
                context.ExecuteQuery();
                if (settings.DebugMode)
                {
                    ConnectorHelper.LogInfoMessage("Check-in completed.", properties.Wizard);
                }
            }

            return uploadFile;   
        }


        /// <summary>
        /// Looks the file up in the list by its server-relative URL across all folders. It returns
        /// whether a match exists and hands back the first match's file, or null.
        /// </summary>
        public static bool FileExists(List list, string fileUrl, out File file)
        {
            var context = list.Context;

            var camlQuery = new CamlQuery();
            // The URL is XML-escaped before it is placed in the CAML, so characters such as "&" in
            // a file name keep the query well formed.
            camlQuery.ViewXml = 
                string.Format("<View Scope=\"RecursiveAll\"><Query><Where><Eq><FieldRef Name=\"FileRef\"/><Value Type=\"Url\">{0}</Value></Eq></Where></Query></View>", SecurityElement.Escape(fileUrl));
            var items = list.GetItems(camlQuery);
            context.Load(items);
            context.ExecuteQuery();

            if (items.Count > 0)
                file = items[0].File;
            else file = null;

            return items.Count > 0;
        }

        /// <summary>
        /// Resolves a slash-separated folder path under the library's root folder one level at a
        /// time. Each level is addressed by the web URL plus the root folder name plus the segments
        /// so far; for root "Shared Documents" and path "A/B" that is ".../Shared Documents/A",
        /// then ".../Shared Documents/A/B".
        /// </summary>
        private static Folder GetSharePointFolder(ClientContext context, List docLib, string folderUrl, bool createIfNotExists = false)
        {
            var parentFolder = docLib.RootFolder;
            context.Load(parentFolder);
            context.ExecuteQuery();

            // The web's server-relative URL is fetched only when it has not been loaded already,
            // which saves a round trip.
            if (!context.Web.IsPropertyAvailable("ServerRelativeUrl"))
            {
                context.Load(context.Web, w => w.ServerRelativeUrl);
                context.ExecuteQuery();
            }

            // Empty segments are dropped, so "A//B/" and "A/B" walk the same two levels.
            var folderParts = folderUrl.Split(new []{ '/' }, StringSplitOptions.RemoveEmptyEntries);
            var level = 0;
            foreach (var part in folderParts)
            {
                level++;
                var partialPath = docLib.RootFolder.Name;
                for (var i = 0; i < level; i++)
                {
                    if (partialPath != "") partialPath += "/";
                    partialPath += folderUrl.Split(new[] {'/'}, StringSplitOptions.RemoveEmptyEntries)[i];
                }
                var folder = context.Web.GetFolderByServerRelativeUrl(context.Web.ServerRelativeUrl.TrimEnd('/') + "/" + partialPath);

                context.Load(folder);
                try
                {
                    // A missing folder shows up as a server error when this query runs, not at
                    // GetFolderByServerRelativeUrl.
                    context.ExecuteQuery();
                }
                catch (ServerException ex)
                {
                    // Only "not found" errors are handled: with creation on, the segment is
                    // created under the previous level, otherwise the call fails with the full
                    // requested path. All other server errors are rethrown unchanged.
                    if (ex.ServerErrorTypeName == "System.IO.FileNotFoundException" && createIfNotExists)
                    {
                        folder = CreateFolderInternal(context, parentFolder, part);
                    }
                    else if (ex.ServerErrorTypeName == "System.IO.FileNotFoundException")
                    {
                        throw new ApplicationException(string.Format("Folder not found '{0}'.", folderUrl));
                    }
                    else
                    {
                        throw;
                    }
                }
                // Each level becomes the parent for the next, so a created segment is where the
                // following one is looked up or created.
                parentFolder = folder;
            }

            return parentFolder;
        }

        /// <summary>
        /// Creates one child folder with the given name under parentFolder and returns it loaded;
        /// GetSharePointFolder passes a single segment, not a full path.
        /// </summary>
        private static Folder CreateFolderInternal(ClientContext context, Folder parentFolder, string folderUrl)
        {
            var folder = parentFolder.Folders.Add(folderUrl);
            context.Load(folder);
            context.ExecuteQuery();
            return folder;
        }

        /// <summary>
        /// Loads all content types of the library and returns the first whose name matches ignoring
        /// case, or null when none matches.
        /// </summary>
        private static ContentType GetContentType(ClientContext context, List docLib, string contentTypeName)
        {
            var contentTypes = docLib.ContentTypes;
            context.Load(contentTypes);
            context.ExecuteQuery();
            return contentTypes.FirstOrDefault(ct => ct.Name.Equals(contentTypeName, StringComparison.OrdinalIgnoreCase));
        }
        #endregion
    }
}
