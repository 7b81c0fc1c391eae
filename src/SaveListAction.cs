/*
 * Saves wizard data as one item in a SharePoint list, either inserting a new item or updating an
 * existing one by its id. Each time an instance is constructed, it deletes and re-registers its
 * settings type, setting elements, action type and action attributes. Run builds the settings in
 * GetConnectorSettings: business-unit defaults come first, action inputs override them, and wizard
 * metadata fills only the field names still missing. It then opens a ClientContext, applies
 * credentials, checks the connection, and calls UpdateSharePointList, which writes the fields
 * through ConnectorHelper.SetMetadataFields. Exceptions thrown while talking to SharePoint become
 * a Failure result with the message added to the action properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;

using Intelledox.Action;
using Intelledox.Controller;
using Intelledox.Model;
using Intelledox.QAWizard;
using Intelledox.QAWizard.Design;
using Microsoft.SharePoint.Client;
using ListItem = Microsoft.SharePoint.Client.ListItem;

namespace MicrosoftSharePointConnector
{
    public class SaveListAction : ActionProvider
    {
        /// <summary>
        /// Returned by ActionTypeID; the constructor uses it as the RoutingTypeId both when
        /// deleting old rows and when registering the action type and its attributes.
        /// </summary>
        private Guid _ActionTypeId = new Guid("AA61A809-757D-4CEB-BEED-A28256F7F3B5");
        private string _ActionName = "Save to SharePoint List";

        /// <summary>
        /// Groups the setting elements below. GetConnectorSettings reads their stored values by
        /// these ids for the current business unit and uses them as defaults.
        /// </summary>
        private Guid m_SettingsType = new Guid("A0A94217-548F-49B3-9899-9E52DFB7E671");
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
        /// GetConnectorSettings compares each action input's ElementTypeId with these attribute ids
        /// to decide which setting the input overrides.
        /// </summary>
        private Guid m_AttributeSiteUrl = new Guid("6D0F6F8F-5889-44E4-83FE-53A4A7676DAD");
        private Guid m_AttributeList = new Guid("480B3ED7-23FF-4819-93DE-30295E0F1352");
        private Guid m_AttributeUsername = new Guid("31798727-37FF-4DB3-A004-1FAE7133B4FF");
        private Guid m_AttributePassword = new Guid("D110B55B-53CE-42AD-8BD8-85BCD4C05979");
        private Guid m_AttributeDomain = new Guid("78B64941-34C0-454A-883A-6205D12B2F82");
        private Guid m_AttributeVersion = new Guid("B4AFDA20-1491-4782-8F8B-FF65F1383768");
        private Guid m_AttributeListItemId = new Guid("875B3411-D68B-454A-A835-406999C56FC0");

        /// <summary>
        /// The metadata attribute takes "name=value" text. When several inputs give the same name,
        /// only the first one is kept.
        /// </summary>
        private Guid m_AttributeMetadataItem = new Guid("170E1989-D3C2-4613-BCBC-29AAF7FE42BA");
        private Guid m_AttributeSaveOperation = new Guid("F904D295-5562-42A8-A707-668CCAC78399");
        private Guid m_AttributeCreateMissingTerm = new Guid("5c72b518-a492-4bc8-bca0-ac881048d7bf");
        

        public SaveListAction()
        {
            // Clears any earlier registration so the calls that follow start from empty tables.
            // For each group, the element-type rows are removed before the type row they belong
            // to.
            ConnectorHelper.ExecuteNonQueryCommandText(new string[]{
                string.Format("DELETE FROM ConnectorSettings_ElementType WHERE ConnectorSettingsTypeId = '{0}'", m_SettingsType),
                string.Format("DELETE FROM ConnectorSettings_Type WHERE ConnectorSettingsTypeId = '{0}'", m_SettingsType),
                string.Format("DELETE FROM Routing_ElementType WHERE RoutingTypeId = '{0}'", ActionTypeID()),
                string.Format("DELETE FROM Routing_Type WHERE RoutingTypeId = '{0}'", ActionTypeID())
            });

            RegisterConnectorSettingsType(m_SettingsType, "SharePoint");
            // The last argument is the default text. Debug Mode and Create Missing Terms are later
            // read with Boolean.TryParse, so "false" or any text that does not parse gives false.
            RegisterConnectorSettingsElementType(m_SettingDefaultSiteUrl, m_SettingsType, "Default Site URL", false, 0, "https://{name}.sharepoint.com");
            RegisterConnectorSettingsElementType(m_SettingDefaultDocLibrary, m_SettingsType, "Default Document Library", false, 1, "Shared Documents");
            RegisterConnectorSettingsElementType(m_SettingDefaultUsername, m_SettingsType, "Default Username", false, 2, null);
            RegisterConnectorSettingsElementType(m_SettingDefaultPassword, m_SettingsType, "Default Password", true, 3, null);
            RegisterConnectorSettingsElementType(m_SettingDefaultDomain, m_SettingsType, "Default Domain", false, 4, null);
            RegisterConnectorSettingsElementType(m_SettingDefaultVersion, m_SettingsType, "Default Version [2010|2013|online]", false, 5, "online");
            RegisterConnectorSettingsElementType(m_SettingTermStoreCulture, m_SettingsType, "Taxonomy Term Store Culture", false, 6, "en-US");
            RegisterConnectorSettingsElementType(m_SettingTermStoreCreateMissing, m_SettingsType, "Create Missing Terms [true|false]", false, 7, "false");
            RegisterConnectorSettingsElementType(m_SettingDebugMode, m_SettingsType, "Debug Mode [true|false]", false, 8, "false");

            // Registers the action and the attributes whose ids GetConnectorSettings matches
            // against the action inputs.
            RegisterActionType(ActionTypeID(), _ActionName, false);
            RegisterActionAttribute(ActionTypeID(), m_AttributeSiteUrl, "Site URL", 1, false);
            RegisterActionAttribute(ActionTypeID(), m_AttributeList, "List", 1, false);
            RegisterActionAttribute(ActionTypeID(), m_AttributeUsername, "Username", 1, false);
            RegisterActionAttribute(ActionTypeID(), m_AttributePassword, "Password", 1, false);
            RegisterActionAttribute(ActionTypeID(), m_AttributeDomain, "Domain", 1, false);
            RegisterActionAttribute(ActionTypeID(), m_AttributeVersion, "Sharepoint Version [2010|2013|online]", 1, false);
            RegisterActionAttribute(ActionTypeID(), m_AttributeMetadataItem, "Metadata Element [name=value]", 0, false);
            RegisterActionAttribute(ActionTypeID(), m_AttributeSaveOperation, "Save Operation [insert|update]", 1, false);
            RegisterActionAttribute(ActionTypeID(), m_AttributeListItemId, "List Item Id", 1, false);
            RegisterActionAttribute(ActionTypeID(), m_AttributeCreateMissingTerm, "Create Missing Term [true|false]", 1, false);
        }

        public override Guid ActionTypeID()
        {
            return _ActionTypeId;
        }

        public override WebControl CustomUI(ActionProperties properties)
        {
            // No custom UI is built, and SupportsUI returns false to match.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Only the SharePoint work sits inside the try. An exception from GetConnectorSettings,
        /// such as the one for a missing list name, leaves Run without returning a result.
        /// </summary>
        public override ActionResult Run(ActionProperties properties)
        {
            //--- Create default result object, we'll assume failure until the update has completed.
            ActionResult results = new ActionResult { Result = ActionResultType.Failure };

            // Retrieve Connector Settings
            ConnectorHelper.ConnectorSettings connectorSettings = GetConnectorSettings(properties);

            // When debug mode is on, the begin and end markers bracket all debug lines logged
            // during this run, including those from UpdateSharePointList.
            if (connectorSettings.DebugMode)
            {
                ConnectorHelper.LogInfoMessage("---Begin Microsoft SharePoint Connector Debug Messages---", properties.Wizard);
            }

            try
            {
                // The using block disposes the context whether the save succeeds or throws into
                // the catch below.
                using (ClientContext context = new ClientContext(connectorSettings.SiteUrl))
                {
                    // ClientContext.RequestTimeout is in milliseconds, so each request may take
                    // about 16.7 minutes.
                    context.RequestTimeout = 1000000;

                    // Set SharePoint login credentials
                    ConnectorHelper.SetSharePointCredentials(context, connectorSettings);

                    // This first round trip fails early on a bad site URL or bad credentials,
                    // before any list is touched, and the catch turns that into a Failure.
                    var web = context.Web;
                    context.Load(web);
                    context.ExecuteQuery();
                    // Queues the web title. Nothing is sent until the next ExecuteQuery, which
                    // happens inside UpdateSharePointList.
                    context.Load(context.Web, w => w.Title);

                    UpdateSharePointList(context, connectorSettings, properties);
                }
                // Reached only if UpdateSharePointList returns normally. Its exception for an
                // unknown or incomplete save operation lands in the catch instead.
                results.Result = ActionResultType.Success;
            }
            catch (Exception ex)
            {
                results.Result = ActionResultType.Failure;
                // Passes the exception message and the exception type's full name to the action's
                // messages.
                properties.AddMessage(ex.Message, ex.GetType().FullName);
            }
            
            if (connectorSettings.DebugMode)
            {
                ConnectorHelper.LogInfoMessage("---End Microsoft SharePoint Connector Debug Messages---", properties.Wizard);
            }

            return results;
        }

        public override bool SupportsRun()
        {
            return true;
        }

        public override bool SupportsUI()
        {
            return false;
        }

        /// <summary>
        /// Retrieve the Connector Settings from either the action settings, or the connector setting defaults.
        /// </summary>
        /// <param name="properties">An ActionProperties object which contains Action settings for this action.</param>
        /// <returns>A ConnectorSettings object</returns>
        private ConnectorHelper.ConnectorSettings GetConnectorSettings(ActionProperties properties)
        {
            // Fields not set here keep their default values: saveOperation and listItemId stay
            // unset unless an action input supplies them.
            ConnectorHelper.ConnectorSettings conSettings = new ConnectorHelper.ConnectorSettings();

            ConnectorSettingsElementTypeCollection defaultSettingsColl = ConnectorSettingsElementTypeController
                    .GetConnectorSettingsElementTypes(properties.BusinessUnitGuid, m_SettingsType);
            // If parsing fails, TryParse writes false to the out field, so a missing or malformed
            // value turns debug mode off.
            Boolean.TryParse(defaultSettingsColl[m_SettingDebugMode].ElementValue, out conSettings.DebugMode);
            conSettings.SiteUrl = defaultSettingsColl[m_SettingDefaultSiteUrl].ElementValue; // Site Url
            conSettings.List = defaultSettingsColl[m_SettingDefaultDocLibrary].ElementValue; // List To Save To
            conSettings.Username = defaultSettingsColl[m_SettingDefaultUsername].ElementValue; // Sharepoint Username
            conSettings.Password = defaultSettingsColl[m_SettingDefaultPassword].ElementValue; // Sharepoint Password
            conSettings.Domain = defaultSettingsColl[m_SettingDefaultDomain].ElementValue; // Sharepoint Domain
            conSettings.Version = defaultSettingsColl[m_SettingDefaultVersion].ElementValue; // API Version
            conSettings.TermStoreCulture = defaultSettingsColl[m_SettingTermStoreCulture].ElementValue; // Term Store Culture
            Boolean.TryParse(defaultSettingsColl[m_SettingTermStoreCreateMissing].ElementValue, out conSettings.CreateMissingTerms); // Create Missing Terms

            // Inputs are applied in order, so a later input with the same id overwrites an earlier
            // one for all plain settings. Metadata is the exception, where the first value for a
            // name wins.
            foreach (var item in properties.ActionInputs)
            {
                if (item.ElementTypeId == m_AttributeSiteUrl)
                {
                    conSettings.SiteUrl = item.OutputValue;
                }
                else if (item.ElementTypeId == m_AttributeList)
                {
                    conSettings.List = item.OutputValue;
                }
                else if (item.ElementTypeId == m_AttributeUsername)
                {
                    conSettings.Username = item.OutputValue;
                }
                else if (item.ElementTypeId == m_AttributePassword)
                {
                    conSettings.Password = item.OutputValue;
                }
                else if (item.ElementTypeId == m_AttributeDomain)
                {
                    conSettings.Domain = item.OutputValue;
                }
                else if (item.ElementTypeId == m_AttributeVersion)
                {
                    conSettings.Version = item.OutputValue;
                }
                else if (item.ElementTypeId == m_AttributeSaveOperation)
                {
                    // Lower-cased so that "Update" or "INSERT" match the exact comparisons in
                    // UpdateSharePointList.
                    conSettings.saveOperation = item.OutputValue.ToLower();
                }
                else if (item.ElementTypeId == m_AttributeListItemId)
                {
                    conSettings.listItemId = item.OutputValue;
                }
                else if (item.ElementTypeId == m_AttributeMetadataItem)
                {
                    // Map metadata template path to SharePoint internal name
                    if (!string.IsNullOrWhiteSpace(item.OutputValue) && item.OutputValue.Contains('='))
                    {
                        // Splitting into at most two parts keeps any further '=' in the value. For
                        // example, "Title = a=b" gives the key "Title" and the value "a=b", both
                        // trimmed. Inputs that are blank or have no '=' were already skipped.
                        var metadataKeyPair = item.OutputValue.Split(new char[] { '=' }, 2);
                        if (!conSettings.Metadata.ContainsKey(metadataKeyPair[0].Trim()))
                        {
                            conSettings.Metadata.Add(metadataKeyPair[0].Trim(), metadataKeyPair[1].Trim());
                        }
                    }
                }
                else if (item.ElementTypeId == m_AttributeCreateMissingTerm)
                {
                    Boolean.TryParse(item.OutputValue, out conSettings.CreateMissingTerms);
                }
            }

            // Set default metadata replacements to the template metadata in the Wizard. 
            // These will be replaced with action defined values if defined.
            foreach (MetaData metadata in properties.Wizard.Metadata)
            {
                // The part before the first ':' is used as the field name, so "Title:Text" becomes
                // "Title". Names the action inputs already set are left alone, and among duplicate
                // wizard entries the first one wins.
                string searchKey = metadata.ID.Trim();
                if (searchKey.Contains(':'))
                {
                    searchKey = searchKey.Split(new char[] { ':' }, 2)[0].Trim();
                }

                if (!conSettings.Metadata.ContainsKey(searchKey))
                {
                    conSettings.Metadata.Add(searchKey, metadata.Value.ToString().Trim());
                }
            }
            
            //--- Clean up the file path string
            conSettings.SiteUrl = conSettings.SiteUrl.Trim('/');

            // Backwards compatibility
            if (conSettings.Version.Equals("2007"))
            {
                conSettings.Version = "2010";
            }

            //--- Check that we have been given a doc lib.
            if (string.IsNullOrWhiteSpace(conSettings.List))
            {
                // This check runs after the defaults and inputs are merged, so a list name from
                // either source is enough.
                throw new ApplicationException("You must specify a SharePoint List name.");
            }

            return conSettings;
        }

        /// <summary>
        /// Insert a new item into the SharePoint list, or update an existing one
        /// </summary>
        private void UpdateSharePointList(ClientContext context, ConnectorHelper.ConnectorSettings settings, ActionProperties properties)
        {
            // A missing or unknown save operation logs the insert message here, although the
            // method then throws at the end.
            if (settings.DebugMode && settings.saveOperation == "update")
            {
                ConnectorHelper.LogInfoMessage("About to update item '" + settings.listItemId + "' in list '" + settings.List + "'.", properties.Wizard);
            }
            else if (settings.DebugMode)
            {
                ConnectorHelper.LogInfoMessage("About to insert a new item in list '" + settings.List + "'.", properties.Wizard);
            }

            // Get the list
            List targetList = context.Web.Lists.GetByTitle(settings.List);
            // GetByTitle alone does not contact the server. Loading the title and executing makes
            // a missing list fail here, before any item is created.
            context.Load(targetList, l => l.Title);
            context.ExecuteQuery();

            if (settings.saveOperation == "insert")
            {
                // Empty creation info adds the item to the list itself rather than to a folder.
                ListItemCreationInformation itemCreationInfo = new ListItemCreationInformation();
                ListItem listItem = targetList.AddItem(itemCreationInfo);

                // With no metadata, an item with no fields set is still added by the Update below.
                if (settings.Metadata != null && settings.Metadata.Count > 0)
                {
                    if (settings.DebugMode)
                    {
                        ConnectorHelper.LogInfoMessage("Setting metadata...", properties.Wizard);
                    }
                    // Settings are passed whole, so the helper also sees TermStoreCulture and
                    // CreateMissingTerms along with the field map.
                    ConnectorHelper.SetMetadataFields(context, listItem, settings, properties.Wizard);
                    if (settings.DebugMode)
                    {
                        ConnectorHelper.LogInfoMessage("Metadata set.", properties.Wizard);
                    }
                }

                // Update only queues the change; ExecuteQuery sends the new item and any queued
                // field writes in one request.
                listItem.Update();
                context.ExecuteQuery();
            }
            else if (settings.saveOperation == "update" && !string.IsNullOrEmpty(settings.listItemId))
            {
                // GetItemById takes the id text as given. No request is sent until the
                // ExecuteQuery below, so a bad or unknown id fails there.
                ListItem listItem = targetList.GetItemById(settings.listItemId);

                if (settings.Metadata != null && settings.Metadata.Count > 0)
                {
                    if (settings.DebugMode)
                    {
                        ConnectorHelper.LogInfoMessage("Setting metadata...", properties.Wizard);
                    }
                    ConnectorHelper.SetMetadataFields(context, listItem, settings, properties.Wizard);
                    if (settings.DebugMode)
                    {
                        ConnectorHelper.LogInfoMessage("Metadata set.", properties.Wizard);
                    }
                }

                listItem.Update();
                context.ExecuteQuery();
            }
            else
            {
                // Reached when the save operation was never supplied, is any word other than
                // insert or update, or is update with an empty List Item Id.
                throw new ApplicationException("Nothing was saved: the Save Operation must be insert, or update with a List Item Id.");
            }
        }
    }
}
