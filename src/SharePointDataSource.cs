/*
 * Exposes SharePoint lists and document folders to the host as a read-only data source through the
 * SharePoint client object model. Each query method first turns the connection string and optional
 * credentials into a ConnectorSettings through GetConnectorSettings. It then opens a ClientContext
 * on that SiteUrl with the configured timeout and applies credentials through ConnectorHelper.
 * GetData calls GetSchema first and fills only the columns the schema produced, so the two methods
 * must agree on column names. For list items, the host's DataFilter tree becomes CAML through
 * BuildCamlQuery and its recursive helper; for documents, a FolderPath filter picks the folder and
 * each file gets an encrypted download link.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint.Client;
using System.Data;
using System.Data.Common;
using System.Linq;
using Intelledox.Datasource;
using Intelledox.Model;
using System.Xml;
using System.Diagnostics;
using System.Security.Claims;
using Intelledox.Controller;
using System.IO;

namespace MicrosoftSharePointConnector
{
    class SharePointDataSource : DatasourceProvider
    {
        /// <summary>
        /// Identifier of the settings type. The constructor's deletes and all of its registrations
        /// key on this value, so it must stay fixed for them to match the same rows.
        /// </summary>
        Guid m_SettingsType = new Guid("A0A94217-548F-49B3-9899-9E52DFB7E671"); //new connector type for SharePoint settings
        /// <summary>
        /// Element-type identifiers registered under m_SettingsType. In this class they are used
        /// only by the constructor.
        /// </summary>
        Guid m_SettingDefaultSiteUrl = new Guid("205DAD5C-35AF-497C-BD98-02F8789AFEDE"); //Key for SharePont Site URL
        Guid m_SettingDefaultDocLibrary = new Guid("6484FE69-2568-4E0B-87F5-1A835F0D23E4"); //Default doc library at site
        Guid m_SettingDefaultUsername = new Guid("0573BE8A-E6F7-46F3-A519-97F0140F4D65");
        Guid m_SettingDefaultPassword = new Guid("01A34428-E6F4-4B75-A36C-37D40F27263D");
        Guid m_SettingDefaultDomain = new Guid("1B1AE8DF-35FB-4061-9860-908F4E0558CA");
        Guid m_SettingDefaultVersion = new Guid("BBE188C9-7B85-402E-822C-E2796D9BAD3B");
        Guid m_SettingTermStoreCulture = new Guid("E8EB65E8-4B51-4C51-877F-D68809A09E26");
        Guid m_SettingTermStoreCreateMissing = new Guid("3a0a5230-69b7-47c7-9de8-46ec7525a1c6");
        Guid m_SettingDebugMode = new Guid("D35C6323-05BD-40F8-95D7-039B302FCBB7"); //Setting for debug mode

        /// <summary>
        /// Object type identifiers returned by ObjectTypes. Each query method compares against them
        /// to choose between the list-item path and the document-folder path; any other value gets
        /// a column-less, empty table from GetSchema and GetData.
        /// </summary>
        Guid m_ObjectType_List = new Guid("3a35818e-b392-441c-8659-db5f551bbda2"); // List Item
        Guid m_ObjectType_DocumentList = new Guid("2cedc6d4-d51a-403b-ac23-7d415c026716"); // Document List Items

        /// <summary>
        /// Timeout in milliseconds, as ClientContext.RequestTimeout expects, applied to every
        /// context this class opens. Initialize may replace it with the requestTimeout config
        /// value.
        /// </summary>
        private int m_RequestTimeout = 10000;

        /// <summary>
        /// Initializes a new instance of the SharePointDataSource class
        /// </summary>
        public SharePointDataSource()
        {
            // Remove the existing SharePoint connector settings before registering them again
            ConnectorHelper.ExecuteNonQueryCommandText(new string[] 
            {
                String.Format("DELETE FROM ConnectorSettings_ElementType WHERE ConnectorSettingsTypeId = '{0}'", m_SettingsType),
                String.Format("DELETE FROM ConnectorSettings_Type WHERE ConnectorSettingsTypeId = '{0}'", m_SettingsType),
            });

            //Register the Type of connector first
            RegisterConnectorSettingsType(m_SettingsType, "SharePoint");

            //Register settings for this type
            RegisterConnectorSettingsElementType(m_SettingDefaultSiteUrl, m_SettingsType, "Default Site URL", false, 0, "https://{name}.sharepoint.com");
            RegisterConnectorSettingsElementType(m_SettingDefaultDocLibrary, m_SettingsType, "Default Document Library", false, 1, "Shared Documents");
            RegisterConnectorSettingsElementType(m_SettingDefaultUsername, m_SettingsType, "Default Username", false, 2, null);
            // Only the password element passes true as the fourth argument. The fifth argument
            // runs 0 to 8 in registration order, and the last argument is the default value, null
            // where none is given.
            RegisterConnectorSettingsElementType(m_SettingDefaultPassword, m_SettingsType, "Default Password", true, 3, null);
            RegisterConnectorSettingsElementType(m_SettingDefaultDomain, m_SettingsType, "Default Domain", false, 4, null);
            RegisterConnectorSettingsElementType(m_SettingDefaultVersion, m_SettingsType, "Default Version [2010|2013|online]", false, 5, "online");
            RegisterConnectorSettingsElementType(m_SettingTermStoreCulture, m_SettingsType, "Taxonomy Term Store Culture", false, 6, "en-US");
            RegisterConnectorSettingsElementType(m_SettingTermStoreCreateMissing, m_SettingsType, "Create Missing Terms [true|false]", false, 7, "false");
            RegisterConnectorSettingsElementType(m_SettingDebugMode, m_SettingsType, "Debug Mode [true|false]", false, 8, "false");
        }

        #region Overrides

     

        /// <summary>
        /// Initializes the Datasource plugin
        /// </summary>
        /// <param name="name">The connection name</param>
        /// <param name="config">The configuration</param>
        public override void Initialize(string name, System.Collections.Specialized.NameValueCollection config)
        {
            // The base class gets the whole config first; only requestTimeout is read locally.
            base.Initialize(name, config);

            // Apply settings
            foreach (string key in config.AllKeys)
            {
                // The key is matched case-insensitively, and other keys are ignored here.
                if (key.Equals("requestTimeout", StringComparison.OrdinalIgnoreCase))
                {
                    // Int32.Parse throws on a non-numeric value, so a bad requestTimeout fails
                    // Initialize instead of keeping 10000.
                    m_RequestTimeout = Int32.Parse(config[key]);
                }
            }
        }

        /// <summary>
        /// Retrieve key fields available for the specified connection string and parameters
        /// </summary>
        /// <param name="connectionString">Connection string</param>
        /// <param name="query">Name of the list to retrieve schema details for</param>
        /// <param name="objectType">Object type identifier</param>
        /// <param name="criteria">Additional settings used to filter the items displayed</param>
        /// <param name="username">Username used to authenticate with</param>
        /// <param name="password">Password used to authenticate with</param>
        /// <param name="windowsAuthentication">Indicates whether the Windows account of the calling process credentials should be used</param>
        /// <returns>DataTable specifying the available key fields</returns>
        public override DataTable GetAvailableKeyFields(string connectionString, string query, Guid objectType, DataFilter criteria, string username, string password, bool windowsAuthentication)
        {
            // Lists offer all of their visible field columns as keys. Every other object type,
            // documents included, offers only FolderPath, which is the single filter GetData reads
            // for documents.
            if (objectType == m_ObjectType_List)
            {
                return GetSchema(connectionString, query, objectType, criteria, username, password, windowsAuthentication);
            }
            else
            {
                return new DataTable { Columns = { "FolderPath" } };
            }
        }

        /// <summary>
        /// Retrieves data for the specified connection string and parameters
        /// </summary>
        /// <param name="connectionString">The connection string</param>
        /// <param name="query">The list name</param>
        /// <param name="objectType">Object type to get data for</param>
        /// <param name="criteria">The filter for the data</param>
        /// <param name="username">The username</param>
        /// <param name="password">Password</param>
        /// <param name="windowsAuthentication">Use windows authentication</param>
        /// <returns>DataTable of values</returns>
        public override DataTable GetData(string connectionString, string query, Guid objectType, DataFilter criteria, string username, string password, bool windowsAuthentication)
        {
            // The schema fixes the columns, and the rows below only fill values whose keys already
            // exist as columns, so fields dropped as hidden or sealed never appear. GetSchema
            // opens its own ClientContext, so a list read makes a separate round trip for the
            // schema.
            DataTable dt = GetSchema(connectionString, query, objectType, criteria, username, password, windowsAuthentication);

            // Any failure after the schema is built is logged and swallowed, so the caller gets
            // the columns plus whatever rows were added before the error.
            try
            {
                if (objectType == m_ObjectType_List)
                {
                    ConnectorHelper.ConnectorSettings settings = GetConnectorSettings(connectionString, username, password);
                    using (ClientContext context = new ClientContext(settings.SiteUrl))
                    {
                        context.RequestTimeout = m_RequestTimeout;
                        ConnectorHelper.SetSharePointCredentials(context, settings);

                        var sharepointList = context.Web.Lists.GetByTitle(query);
                        CamlQuery camlQuery = new CamlQuery();
                        // A null filter reads every item; otherwise the filter tree is rendered as
                        // the query's ViewXml.
                        if (criteria != null)
                        {
                            camlQuery.ViewXml = BuildCamlQuery(criteria);
                        }
                        else
                        {
                            camlQuery = CamlQuery.CreateAllItemsQuery();
                        }
                        ListItemCollection listItems = sharepointList.GetItems(camlQuery);

                        // The collection holds no items until Load has queued it and ExecuteQuery
                        // has run the batched request, so both must come before the loop.
                        context.Load(listItems);

                        context.ExecuteQuery();

                        foreach (var listItem in listItems)
                        {
                            DataRow dr = dt.NewRow();

                            foreach (var field in listItem.FieldValues)
                            {
                                // Null values are skipped and leave the new row's cell as DBNull.
                                if (dt.Columns.Contains(field.Key) && field.Value != null)
                                {
                                    // Multi-valued fields arrive as arrays and are joined with
                                    // '|', so an array of the three values a, b and c becomes
                                    // "a|b|c". Every other value is stored as its ToString text,
                                    // since the list columns are untyped strings.
                                    if (field.Value is Array values)
                                    {
                                        string s = "";
                                        for (int i = 0; i < values.Length; i++)
                                        {
                                            if (i > 0)
                                                s += "|";
                                            s += values.GetValue(i).ToString();
                                        }
                                        dr[field.Key] = s;
                                    }
                                    else
                                    {
                                        dr[field.Key] = field.Value.ToString();
                                    }
                                }
                            }
                            dt.Rows.Add(dr);
                        }
                    }
                }
                else if (objectType == m_ObjectType_DocumentList)
                {
                    ConnectorHelper.ConnectorSettings settings = GetConnectorSettings(connectionString, username, password);
                    // The caller's identity comes from the nameidentifier claim of the current
                    // principal. It must be a GUID string, because it is parsed to load the user
                    // and is also part of the encryption key below.
                    string UserId = ClaimsPrincipal.Current.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier").Value;
                    var user = UserController.GetUser(new Guid(UserId));

                    // An absent FolderPath filter yields an empty string. Path.Combine with an
                    // empty second part returns the site URL, so the site's root is then used as
                    // the folder.
                    string FolderPath = ExtractDataFilterValue(criteria, "FolderPath");

                    // The handler URL is built from the user's business-unit produce URL with
                    // trailing slashes removed, so it joins the handler name with exactly one
                    // slash.
                    string DownloadUrl = GlobalOptionsController.GetProduceUrl(user.BusinessUnitGuid, false).TrimEnd('/') 
                        + "/SharePointDownloadHandler.ashx?eid=";

                    using (ClientContext context = new ClientContext(settings.SiteUrl))
                    {
                        context.RequestTimeout = m_RequestTimeout;
                        ConnectorHelper.SetSharePointCredentials(context, settings);

                        Web web = context.Web;

                        // Relative folder paths are appended to the site URL. Path.Combine inserts
                        // a backslash separator on Windows, and Replace turns it and any other
                        // backslashes into forward slashes.
                        if (!FolderPath.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                        {
                            FolderPath = Path.Combine(settings.SiteUrl, FolderPath).Replace("\\", "/");
                        }
                        Folder folder = web.GetFolderByServerRelativeUrl(FolderPath);
                        // The folder and then its files are loaded in two separate ExecuteQuery
                        // round trips.
                        context.Load(folder, f => f.ListItemAllFields);
                        context.ExecuteQuery();
                        FileCollection files = folder.Files;
                        context.Load(files);
                        context.ExecuteQuery();

                        // BeginLoadData suspends notifications, index maintenance and constraint
                        // checks while rows are added in bulk; EndLoadData turns them back on.
                        dt.BeginLoadData();
                        foreach (var file in files)
                        {
                            DataRow dr = dt.NewRow();
                            dr["CheckInComment"] = file.CheckInComment;
                            // The check-out state is stored as the enum member's name, not its
                            // numeric value, which matches the string column GetSchema declares.
                            dr["CheckOutType"] = Enum.GetName(typeof(CheckOutType), file.CheckOutType);
                            dr["Length"] = file.Length;
                            dr["MajorVersion"] = file.MajorVersion;
                            dr["MinorVersion"] = file.MinorVersion;
                            dr["Name"] = file.Name;
                            dr["ServerRelativeUrl"] = file.ServerRelativeUrl;
                            dr["TimeCreated"] = file.TimeCreated;
                            dr["TimeLastModified"] = file.TimeLastModified;
                            dr["Title"] = file.Title;
                            dr["UniqueId"] = file.UniqueId;

                            // Embed the e-form user id in the encrypted data, as an application secret now.
                            string DownloadId = ConnectorHelper.EncryptData(file.UniqueId.ToString(),
                                UserId + new Guid("9e74afc5-63bc-49d9-80b0-fa993b7f0d93"));
                            // The encrypted id travels in the eid query parameter, so it is
                            // URL-encoded before being appended.
                            DownloadId = System.Net.WebUtility.UrlEncode(DownloadId);

                            dr["DownloadUrl"] = DownloadUrl + DownloadId;
                            dt.Rows.Add(dr);
                        }

                        dt.EndLoadData();
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the query name and the exception message are logged, at level 3. The partly
                // filled table is still returned.
                LogEvent("Error in SharePoint Data Source querying '" + query + "' " + ex.Message, 3);
            }

            // Return the data:
            return dt;
        }

        /// <summary>
        /// Returns the FieldValue of the filter that FindByFieldName finds for the given name. When
        /// criteria is null or no such filter exists it returns an empty string, so callers never
        /// see null from here.
        /// </summary>
        private string ExtractDataFilterValue(DataFilter criteria, string filterName)
        {
            var filter = criteria?.FindByFieldName(filterName);
            if (filter != null)
            {
                return filter.FieldValue;
            }
            return string.Empty;
        }


        /// <summary>
        /// Static wrapper, so code that holds no instance of this class can log through LogEvent
        /// with the same message and level.
        /// </summary>
        public static void WriteEventLog(string message, int levelID)
        {
            LogEvent(message, levelID);
        }

        /// <summary>
        /// Retrieves a Data reader for the specified connection string and parameters
        /// </summary>
        /// <param name="connectionString">The connection string</param>
        /// <param name="query">The list name</param>
        /// <param name="objectType">Object type to get data for</param>
        /// <param name="criteria">The filter for the data</param>
        /// <param name="username">The username</param>
        /// <param name="password">Password</param>
        /// <param name="windowsAuthentication">Use windows authentication</param>
        /// <returns>DataTable of values</returns>
        public override IDataReader GetDataReader(string connectionString, string query, Guid objectType, DataFilter criteria, string username, string password, bool windowsAuthentication)
        {
            // The full result is built as a DataTable before the reader is created. Errors are
            // logged inside GetData and show up here only as an empty or short reader.
            return GetData(connectionString, query, objectType, criteria, username, password, windowsAuthentication).CreateDataReader();
        }

        /// <summary>
        /// Retrieves a Schema definition for the specified connection string and parameters
        /// </summary>
        /// <param name="connectionString">The connection string</param>
        /// <param name="query">Name of the list to retrieve schema details for</param>
        /// <param name="objectType">Object type Id</param>
        /// <param name="criteria">Filter canidates</param>
        /// <param name="username">Username used to authenticate with</param>
        /// <param name="password">Password used to authenticate with</param>
        /// <param name="windowsAuthentication">Indicates whether the Windows account of the calling process credentials should be used</param>
        /// <returns>DataTable specifying the schema</returns>
        public override DataTable GetSchema(string connectionString, string query, Guid objectType, DataFilter criteria, string username, string password, bool windowsAuthentication)
        {
            // Starts empty, so an unknown object type or a failure below yields a table with no
            // columns.
            DataTable dt = new DataTable();
            try
            {
                if (objectType == m_ObjectType_List)
                {
                    ConnectorHelper.ConnectorSettings settings = GetConnectorSettings(connectionString, username, password);
                    using (ClientContext context = new ClientContext(settings.SiteUrl))
                    {
                        context.RequestTimeout = m_RequestTimeout;
                        ConnectorHelper.SetSharePointCredentials(context, settings);

                        // GetByTitle matches the list's display title. A list that cannot be found
                        // fails at ExecuteQuery and is caught below.
                        var sharepointList = context.Web.Lists.GetByTitle(query);

                        FieldCollection fields = sharepointList.Fields;
                        context.Load(fields);
                        context.ExecuteQuery();

                        foreach (var field in fields)
                        {
                            // Don't show hidden fields, or those we don't keep in sync anyway
                            if (!field.Sealed && !field.Hidden)
                            {
                                // Columns are named by InternalName, which must match the
                                // FieldValues keys GetData looks up. They are untyped, so they
                                // default to string.
                                dt.Columns.Add(field.InternalName);
                            }
                        }
                    }
                }
                else if (objectType == m_ObjectType_DocumentList)
                {
                    // The document columns are fixed and typed. GetData assigns each of these
                    // names, so adding or renaming a column here needs the matching assignment
                    // there.
                    dt.Columns.Add("CheckInComment", typeof(string));
                    dt.Columns.Add("CheckOutType", typeof(string));
                    dt.Columns.Add("Length", typeof(long));
                    dt.Columns.Add("MajorVersion", typeof(int));
                    dt.Columns.Add("MinorVersion", typeof(int));
                    dt.Columns.Add("Name", typeof(string));
                    dt.Columns.Add("ServerRelativeUrl", typeof(string));
                    dt.Columns.Add("TimeCreated", typeof(DateTime));
                    dt.Columns.Add("TimeLastModified", typeof(DateTime));
                    dt.Columns.Add("Title", typeof(string));
                    dt.Columns.Add("UniqueId", typeof(Guid));

                    // DownloadUrl is not a SharePoint file property; GetData builds it from the
                    // handler URL and the encrypted, URL-encoded file id.
                    dt.Columns.Add("DownloadUrl", typeof(string));
                }
            }
            catch (Exception ex)
            {
                LogEvent("Error in SharePoint Data Source reading the schema of '" + query + "' " + ex.Message, 3);
            }
            return dt;
        }

        /// <summary>
        /// Retrieves the available object types
        /// </summary>
        /// <returns>Object types</returns>
        public override ObjectType[] ObjectTypes()
        {
            // The only two object types this provider serves. Their GUIDs are the ones the query
            // methods compare against.
            return new ObjectType[] { new ObjectType(m_ObjectType_List, "List", false, true),
                                        new ObjectType(m_ObjectType_DocumentList, "Documents", false, true)};
        }

        /// <summary>
        /// Test the connection
        /// </summary>
        /// <param name="connectionString">Connection string</param>
        /// <param name="userName">Username</param>
        /// <param name="password">Password</param>
        /// <param name="windowsAuthentication">Whether to use Windows Authentication</param>
        /// <returns>True if successful</returns>
        public override bool TestConnection(string connectionString, string userName, string password, bool windowsAuthentication)
        {
            // There is no catch here, so any authentication or network failure escapes as an
            // exception. True is only returned once the web has loaded.
            bool retVal = false;

            ConnectorHelper.ConnectorSettings settings = GetConnectorSettings(connectionString, userName, password);

            using (ClientContext context = new ClientContext(settings.SiteUrl))
            {
                context.RequestTimeout = m_RequestTimeout;
                ConnectorHelper.SetSharePointCredentials(context, settings);

                Web web = context.Web;

                context.Load(web);
                context.ExecuteQuery();
                retVal = true;
            }

            return retVal;
        }

        /// <summary>
        /// Gets a value indicating whether updating is supported
        /// </summary>
        public override bool CanUpdate
        {
            // The provider is read-only, and this class has no update or insert code.
            get { return false; }
        }

        /// <summary>
        /// Gets a value indicating whether inserting is supported
        /// </summary>
        public override bool CanInsert
        {
            get { return false; }
        }
        #endregion Overrides

        #region Private Methods

        /// <summary>
        /// Builds settings from connection-string keys, then applies overrides in a fixed order.
        /// userid wins over username and pwd over password because they are read later, and
        /// non-empty method arguments win over both. A user name of the form domain\name then
        /// replaces any domain key.
        /// </summary>
        private ConnectorHelper.ConnectorSettings GetConnectorSettings(string connectionString, string userName = "", string password = "")
        {
            var retVal = new ConnectorHelper.ConnectorSettings();
            // DbConnectionStringBuilder parses key=value pairs and looks up keys
            // case-insensitively, so SiteUrl and siteurl both match.
            DbConnectionStringBuilder cnnSb = new DbConnectionStringBuilder();
            cnnSb.ConnectionString = connectionString;
            if (cnnSb.ContainsKey("siteurl"))
            {
                retVal.SiteUrl = cnnSb["siteurl"].ToString();
            }
            if (cnnSb.ContainsKey("version"))
            {
                retVal.Version = cnnSb["version"].ToString();
            }
            if (cnnSb.ContainsKey("username"))
            {
                retVal.Username = cnnSb["username"].ToString();
            }
            if (cnnSb.ContainsKey("userid"))
            {
                retVal.Username = cnnSb["userid"].ToString();
            }
            if (cnnSb.ContainsKey("password"))
            {
                retVal.Password = cnnSb["password"].ToString();
            }
            if (cnnSb.ContainsKey("pwd"))
            {
                retVal.Password = cnnSb["pwd"].ToString();
            }
            if (cnnSb.ContainsKey("domain"))
            {
                retVal.Domain = cnnSb["domain"].ToString();
            }

            // Allow the user id and password to be overridden
            if (!String.IsNullOrEmpty(userName))
            {
                retVal.Username = userName;
            }
            if (!String.IsNullOrEmpty(password))
            {
                retVal.Password = password;
            }

            // Splits on the backslash, so "dom\name" gives domain "dom" and user "name". Only the
            // first two parts are kept, so "a\b\c" gives domain "a" and user "b".
            if (!String.IsNullOrEmpty(retVal.Username) && retVal.Username.Contains("\\"))
            {
                string[] uidsplit = retVal.Username.Split('\\');
                retVal.Domain = uidsplit[0];
                retVal.Username = uidsplit[1];
            }

            // Trim removes slashes from both ends, so combining folder paths with the site URL in
            // GetData never doubles a separator.
            retVal.SiteUrl = retVal.SiteUrl.Trim('/');

            // A version of 2007 is rewritten as 2010, and every other value passes through
            // unchanged.
            if (retVal.Version.Equals("2007")) // 2007 not supported - convert to 2010
            {
                retVal.Version = "2010";
            }

            return retVal;
        }

        /// <summary>
        /// Wraps the filter tree in a View/Query/Where skeleton, where FirstChild.FirstChild is the
        /// Where element. A single Text comparison of Title with abc yields
        /// &lt;View&gt;&lt;Query&gt;&lt;Where&gt;&lt;Eq&gt;&lt;FieldRef Name="Title" /&gt;&lt;Value
        /// Type="Text"&gt;abc&lt;/Value&gt;&lt;/Eq&gt;&lt;/Where&gt;&lt;/Query&gt;&lt;/View&gt;.
        /// </summary>
        private string BuildCamlQuery(DataFilter criteria)
        {
            XmlDocument xdoc = new XmlDocument();
            xdoc.LoadXml("<View><Query><Where></Where></Query></View>");
            BuildCamlQueryPart(xdoc.DocumentElement.FirstChild.FirstChild, criteria);
            return xdoc.OuterXml;
        }

        /// <summary>
        /// Recursively appends the CAML for one DataFilter node under camlFragment. A comparison
        /// becomes one operator element holding a FieldRef and usually a Value, and AND or OR
        /// groups become nested binary And or Or elements.
        /// </summary>
        private void BuildCamlQueryPart(XmlNode camlFragment, DataFilter criteria)
        {
            if (criteria.DataFilterType == ClauseType.Comparison)
            {
                String operation = "Eq";
                // Maps the comparison to a CAML operator. Like becomes BeginsWith, so only prefix
                // matching is expressed, and OverlapAvailable becomes DateRangesOverlap.
                switch (criteria.CompareType)
                {
                    case ComparisonType.GreaterThan:
                        operation = "Gt";
                        break;
                    case ComparisonType.GreaterThanEqual:
                        operation = "Geq";
                        break;
                    case ComparisonType.LessThan:
                        operation = "Lt";
                        break;
                    case ComparisonType.LessThanEqual:
                        operation = "Leq";
                        break;
                    case ComparisonType.NotEqual:
                        operation = "Neq";
                        // The literal value {null}, in any letter case, turns Neq into IsNotNull;
                        // the default branch does the same for Eq, turning it into IsNull.
                        if (criteria.FieldValue.Equals("{null}", StringComparison.OrdinalIgnoreCase))
                        {
                            operation = "IsNotNull";
                        }
                        break;
                    case ComparisonType.Contains:
                        operation = "Contains";
                        break;
                    case ComparisonType.Like:
                        operation = "BeginsWith";
                        break;
                    case ComparisonType.OverlapAvailable:
                        operation = "DateRangesOverlap";
                        break;
                    default: //equal
                        operation = "Eq";
                        if (criteria.FieldValue.Equals("{null}", StringComparison.OrdinalIgnoreCase))
                        {
                            operation = "IsNull";
                        }
                        break;
                }
                XmlElement xEl = camlFragment.OwnerDocument.CreateElement(operation);
                var fr = xEl.AppendChild(camlFragment.OwnerDocument.CreateElement("FieldRef"));
                fr.Attributes.Append(camlFragment.OwnerDocument.CreateAttribute("Name"));
                fr.Attributes["Name"].InnerText = criteria.FieldName;
                // IsNull and IsNotNull take only a FieldRef, so no Value element is written for
                // them.
                if (operation != "IsNull" && operation != "IsNotNull")
                {
                    string FieldValue = criteria.FieldValue;
                    bool dateOnly = false;
                    bool dateTime = false;
                    bool number = false;
                    bool text = false;
                    // An optional prefix forces the value type and is cut off up to the first
                    // colon. For example, "n:42" becomes Number with text 42, and "s:42" becomes
                    // Text with text 42. Without a prefix, the type is guessed further down.
                    if (FieldValue.StartsWith("d:") || FieldValue.StartsWith("date:"))
                    {
                        dateOnly = true;
                        FieldValue = FieldValue.Substring(FieldValue.IndexOf(":") + 1);
                    }
                    if (FieldValue.StartsWith("dt:") || FieldValue.StartsWith("datetime:"))
                    {
                        dateTime = true;
                        FieldValue = FieldValue.Substring(FieldValue.IndexOf(":") + 1);
                    }
                    else if (FieldValue.StartsWith("n:"))
                    {
                        number = true;
                        FieldValue = FieldValue.Substring(FieldValue.IndexOf(":") + 1);
                    }
                    else if (FieldValue.StartsWith("s:") || FieldValue.StartsWith("t:"))
                    {
                        text = true;
                        FieldValue = FieldValue.Substring(FieldValue.IndexOf(":") + 1);
                    }

                    var vl = xEl.AppendChild(camlFragment.OwnerDocument.CreateElement("Value"));
                    vl.Attributes.Append(camlFragment.OwnerDocument.CreateAttribute("Type"));
                    // Date values carry IncludeTimeValue. It is FALSE for d: and date:, so only
                    // the day is compared, and TRUE for dt: and datetime:.
                    if (dateOnly)
                    {
                        vl.Attributes["Type"].InnerText = "Date";
                        vl.Attributes.Append(camlFragment.OwnerDocument.CreateAttribute("IncludeTimeValue"));
                        vl.Attributes["IncludeTimeValue"].InnerText = "FALSE";
                    }
                    // For a d: or date: value, dateTime, number and text are all false, so the
                    // final else also runs and sets Type again from parsing. A value that parses
                    // as a date stays Date with IncludeTimeValue FALSE.
                    if (dateTime)
                    {
                        vl.Attributes["Type"].InnerText = "Date";
                        vl.Attributes.Append(camlFragment.OwnerDocument.CreateAttribute("IncludeTimeValue"));
                        vl.Attributes["IncludeTimeValue"].InnerText = "TRUE";
                    }
                    else if (number)
                    {
                        vl.Attributes["Type"].InnerText = "Number";
                    }
                    else if (text)
                    {
                        vl.Attributes["Type"].InnerText = "Text";
                    }
                    else
                    {
                        // Try to determine the type if not specifically specified
                        DateTime tValue;
                        // The order of the tests matters: a value that parses as a date is typed
                        // Date before the number test runs, and anything that is neither becomes
                        // Text. TryParse uses the current culture, so the detected type can differ
                        // between servers.
                        if (DateTime.TryParse(FieldValue, out tValue))
                        {
                            vl.Attributes["Type"].InnerText = "Date";
                        }
                        else
                        {
                            decimal nValue;
                            if (decimal.TryParse(FieldValue, out nValue))
                            {
                                vl.Attributes["Type"].InnerText = "Number";
                            }
                            else
                            {
                                vl.Attributes["Type"].InnerText = "Text";
                            }
                        }
                    }

                    // EscapeCamlValue only reformats Date values; values of every other type are
                    // written exactly as given.
                    vl.InnerText = EscapeCamlValue(FieldValue, vl.Attributes["Type"].InnerText);
                }
                // The operator element is attached once it is complete. Any sub-filters of a
                // comparison are then built inside that element.
                camlFragment.AppendChild(xEl);

                foreach (DataFilter df in criteria.SubFilters)
                {
                    BuildCamlQueryPart(xEl, df);
                }

            }
            else if (criteria.DataFilterType == ClauseType.ANDs && criteria.SubFilters.Count > 0)
            {
                // CAML And takes two children, so the group is nested as a right-leaning chain.
                // For sub-filters A, B and C the loop gives And(A, And(B, C)), adding a new inner
                // And while at least two filters remain after the current one; for A and B it
                // gives And(A, B).
                XmlNode xA = camlFragment.AppendChild(camlFragment.OwnerDocument.CreateElement("And"));
                int i = 1;
                foreach (DataFilter df in criteria.SubFilters)
                {
                    BuildCamlQueryPart(xA, df);
                    if (i < criteria.SubFilters.Count - 1)
                    {
                        xA = xA.AppendChild(camlFragment.OwnerDocument.CreateElement("And"));
                    }
                    i++;
                }
            }
            else if (criteria.DataFilterType == ClauseType.ORs && criteria.SubFilters.Count > 0)
            {
                // Or groups are nested the same way as And. An AND or OR node with no sub-filters
                // adds nothing to the fragment.
                XmlNode xO = camlFragment.AppendChild(camlFragment.OwnerDocument.CreateElement("Or"));
                int i = 1;
                foreach (DataFilter df in criteria.SubFilters)
                {
                    BuildCamlQueryPart(xO, df);
                    if (i < criteria.SubFilters.Count - 1)
                    {
                        xO = xO.AppendChild(camlFragment.OwnerDocument.CreateElement("Or"));
                    }
                    i++;
                }
            }
        }

        /// <summary>
        /// Only Date values change: they are parsed with DateTime.Parse and rewritten in the
        /// yyyy-MM-ddTHH:mm:ssZ form. A dt: or d: value that cannot be parsed throws here, and
        /// since BuildCamlQuery has no catch, the exception reaches GetData's handler.
        /// </summary>
        private string EscapeCamlValue(string originalVal, string CamlDataType)
        {
            if (CamlDataType.Equals("Date", StringComparison.OrdinalIgnoreCase))
            {
                originalVal = DateTime.Parse(originalVal).ToString("yyyy-MM-ddTHH:mm:ssZ");
            }

            // The Value element's InnerText escapes it for XML.
            return originalVal;
        }
        #endregion
    }
}
