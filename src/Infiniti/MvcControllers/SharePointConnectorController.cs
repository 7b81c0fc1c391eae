/*
 * MVC download endpoint for signed-in users. It reads connector settings for one fixed business
 * unit, connects to SharePoint with those credentials, and streams back the file whose SharePoint
 * id is given. Settings are read again on every request, so changes apply without a restart.
 */
using Intelledox.Controller;
using Intelledox.Model;
using Intelledox.QAWizard;
using Microsoft.SharePoint.Client;
using MicrosoftSharePointConnector;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace Infiniti.MvcControllers
{
	/// <summary>
	/// Requests without an authenticated user are rejected before any action runs.
	/// </summary>
	[Authorize]
	public class SharePointConnectorController : Controller
	{
		// CONNECTOR SETTINGS
		// Business unit used to read the connector settings
        private Guid m_HardCodedBusinessUnit = new Guid("0CC2007E-3344-4059-B368-9BAD2B9BD42B");		
		/// <summary>
		/// ClientContext.RequestTimeout is in milliseconds, so 10000 allows 10 seconds per query.
		/// </summary>
		private int m_RequestTimeout = 10000; // 10 seconds

		/// <summary>
		/// These GUIDs equal the ones in SharePointDownloadHandler; change both together or the two
		/// readers will read different settings.
		/// </summary>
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
        /// Queues the file and its binary stream, then fetches both in one ExecuteQuery. The
        /// stream's Value is only filled after that call. The response is sent as an untyped binary
        /// with no file name.
        /// </summary>
        public FileResult Download(Guid id)
        {
			// FOR SHAREPOINT CONNECTOR GET DEFAULT SETTINGS
			var settings = GetConnectorDefaultSettings();

			// SETUP SHAREPOINT CLIENT CONTEXT
			using (var clientContext = new ClientContext(settings.SiteUrl))
			{
				clientContext.RequestTimeout = m_RequestTimeout;

				// Set credentials (on-premise or online)
				ConnectorHelper.SetSharePointCredentials(clientContext, settings);

				// GET FILE BY ITS GUID
				Microsoft.SharePoint.Client.File file = clientContext.Web.GetFileById(id);
				var fileStream = file.OpenBinaryStream();
				clientContext.Load(file);
				clientContext.ExecuteQuery();

				// Return stream
				return new FileStreamResult(fileStream.Value, "application/octet-stream");
			}
        }

		/// <summary>
		/// Reads the default SharePoint settings from the Server Connector Settings
		/// </summary>
		/// <returns></returns>
		private ConnectorHelper.ConnectorSettings GetConnectorDefaultSettings()
		{
			// Read current settings to ensure we have the latest
			var settings = new ConnectorHelper.ConnectorSettings();
			// Both boolean settings go through bool.TryParse, which leaves false for text that is
			// not "true" or "false".
			var connectorSettings = ConnectorSettingsElementTypeController.GetConnectorSettingsElementTypes(m_HardCodedBusinessUnit, m_SettingsType);
			bool.TryParse(connectorSettings[m_SettingDebugMode].ElementValue, out settings.DebugMode);
			settings.SiteUrl = connectorSettings[m_SettingDefaultSiteUrl].ElementValue;
			// The default library setting fills List, not DocumentLibrary.
			settings.List = connectorSettings[m_SettingDefaultDocLibrary].ElementValue;
			settings.Username = connectorSettings[m_SettingDefaultUsername].ElementValue;
			settings.Password = connectorSettings[m_SettingDefaultPassword].ElementValue;
			settings.Domain = connectorSettings[m_SettingDefaultDomain].ElementValue;
			settings.Version = connectorSettings[m_SettingDefaultVersion].ElementValue;
			settings.TermStoreCulture = connectorSettings[m_SettingTermStoreCulture].ElementValue;
			bool.TryParse(connectorSettings[m_SettingTermStoreCreateMissing].ElementValue, out settings.CreateMissingTerms);

			return settings;
		}
	}
}
