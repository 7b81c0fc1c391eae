/*
 * HTTP handler that sends a SharePoint file to the signed-in user as an attachment. The file id
 * arrives encrypted in the "eid" query value. Its key is built from the caller's name-identifier
 * claim, so the id only decrypts with the same user's identifier. The user's business unit then
 * selects which connector settings are read. Failures up to decryption produce a permission
 * message and later failures a not-found message, and both are written to the event log.
 */
using Intelledox.Controller;
using Intelledox.Model;
using Microsoft.SharePoint.Client;
using System;
using System.Security.Claims;
using System.Web;

namespace MicrosoftSharePointConnector
{
    /// <summary>
    /// Produces a download of the requested file
    /// </summary>
    internal class SharePointDownloadHandler : IHttpHandler
    {
        /// <summary>
        /// Milliseconds, giving each SharePoint query 10 seconds.
        /// </summary>
        private int m_RequestTimeout = 10000; // 10 seconds

        // CONNECTOR SETTINGS

        // Settings Type
        private Guid m_SettingsType = new Guid("A0A94217-548F-49B3-9899-9E52DFB7E671");
        // Connector Settings Element Type GUID's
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
        /// Reads settings and produces download stream
        /// </summary>
        /// <param name="context"></param>
        public void ProcessRequest(HttpContext context)
        {
            var fileSysId = Guid.Empty;
            User user = null;
            
            try
            {
                // Check the user for the BU guid, which is then used to get the connector settings
                var userGuid = ClaimsPrincipal.Current.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier").Value;
                user = UserController.GetUser(new Guid(userGuid));

                // Prevent search engines, such as Google, indexing the result
                context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
                context.Response.Cache.SetAllowResponseInBrowserHistory(false);

                // The key string is the user's GUID text followed by a fixed GUID's text. Whatever
                // produced the link must build the same string, or decryption or Guid parsing
                // throws.
                fileSysId = new Guid(ConnectorHelper.DecryptData(context.Request.QueryString["eid"], userGuid + new Guid("9e74afc5-63bc-49d9-80b0-fa993b7f0d93")));
            }
            catch (Exception ex)
            {
                SharePointDataSource.WriteEventLog("Error in SharePoint Download Handler: " + ex.Message, 2);
                context.Response.Clear();
                context.Response.Write("You don't have permission to access this resource.");
                return;
            }

            try
            {
                // If GetUser returned null, this line throws and the request ends in the not-found
                // branch.
                var settings = GetConnectorDefaultSettings(user.BusinessUnitGuid);

                using (var clientContext = new ClientContext(settings.SiteUrl))
                {
                    clientContext.RequestTimeout = m_RequestTimeout;

                    // Set credentials (on-premise or online)
                    ConnectorHelper.SetSharePointCredentials(clientContext, settings);

                    // Get the file by guid
                    Microsoft.SharePoint.Client.File file = clientContext.Web.GetFileById(fileSysId);
                    // Opening the stream and loading the file share one ExecuteQuery; Name and
                    // Length below are readable only after it.
                    var fileStream = file.OpenBinaryStream();
                    clientContext.Load(file);
                    clientContext.ExecuteQuery();

                    // Produce the file download
                    if (fileStream.Value != null)
                    {
                        var response = context.Response;
                        response.Clear();
                        response.BufferOutput = true;
                        // The file name is put inside quotes as is, so the browser saves under the
                        // SharePoint name.
                        response.AddHeader("content-disposition", "attachment; filename=\"" + file.Name + "\"");
                        response.AddHeader("Content-Length", file.Length.ToString());
                        response.ContentType = "application/octet-stream";
                        fileStream.Value.CopyTo(response.OutputStream);
                        response.Flush();
                        response.Close();
                        // Response.End stops the request by throwing ThreadAbortException. The
                        // catch filter below excludes that exception so a finished download is not
                        // overwritten with the error text.
                        response.End();
                    }
                }
            }
            catch (Exception ex) when (!(ex is System.Threading.ThreadAbortException))
            {
                SharePointDataSource.WriteEventLog("Error in SharePoint Download Handler: " + ex.Message, 2);
                context.Response.Clear();
                context.Response.Write("Requested file could not be found.");
            }
        }

        /// <summary>
        /// Reads the default SharePoint settings from the Server Connector Settings
        /// </summary>
        /// <returns></returns>
        private ConnectorHelper.ConnectorSettings GetConnectorDefaultSettings(Guid businessUnitGuid)
        {
            // Read current settings to ensure we have the latest
            var settings = new ConnectorHelper.ConnectorSettings();
            // Unlike the MVC controller, settings come from the signed-in user's business unit.
            var connectorSettings = ConnectorSettingsElementTypeController.GetConnectorSettingsElementTypes(businessUnitGuid, m_SettingsType);
            bool.TryParse(connectorSettings[m_SettingDebugMode].ElementValue, out settings.DebugMode);
            settings.SiteUrl = connectorSettings[m_SettingDefaultSiteUrl].ElementValue;
            settings.List = connectorSettings[m_SettingDefaultDocLibrary].ElementValue;
            settings.Username = connectorSettings[m_SettingDefaultUsername].ElementValue;
            settings.Password = connectorSettings[m_SettingDefaultPassword].ElementValue;
            settings.Domain = connectorSettings[m_SettingDefaultDomain].ElementValue;
            settings.Version = connectorSettings[m_SettingDefaultVersion].ElementValue;
            settings.TermStoreCulture = connectorSettings[m_SettingTermStoreCulture].ElementValue;
            bool.TryParse(connectorSettings[m_SettingTermStoreCreateMissing].ElementValue, out settings.CreateMissingTerms);        

            return settings;
        }

        public bool IsReusable
        {
            // False makes ASP.NET create a new handler instance for each request.
            get { return false; }
        }
    }
}
