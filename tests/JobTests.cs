/*
 * Runs each job of the connector end to end against the site that HostTest lays out. It checks
 * what lands in the host's registries, in SharePoint and in download responses. Each test first
 * makes its own data through Execute or Upload, then calls the connector as the host would:
 * provider constructors for registration, data source methods with a connection string and object
 * type, Run with ActionProperties, and the handler or MVC controller for downloads. Results are
 * read back through fresh batches, so they show what the site stored.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Web.Mvc;
using Infiniti.MvcControllers;
using Intelledox.Action;
using Intelledox.Controller;
using Intelledox.Datasource;
using Intelledox.QAWizard;
using Microsoft.SharePoint.Client;
using Xunit;

namespace MicrosoftSharePointConnector.Tests
{
    /// <summary>One test for each job of the connector, as Infiniti runs it.</summary>
    public class JobTests : HostTest
    {
        [Fact]
        public void EachProviderRegistersTheSharePointSettingsAndItsActionType()
        {
            // Id of the SharePoint settings type that every provider is expected to register.
            var settingsType = new Guid("A0A94217-548F-49B3-9899-9E52DFB7E671");
            // The data source is expected to register no action type, and each action provider
            // exactly one.
            var providers = new[] { ("SharePointDataSource", new string[0]), ("SaveDocumentAction", new[] { "Save to SharePoint Document Library" }), ("SaveListAction", new[] { "Save to SharePoint List" }) };
            foreach (var (provider, actionTypes) in providers)
            {
                // These registries are static and outlive a provider, so they are emptied before
                // each creation to see only what that constructor registers. ActionAttributes is
                // not emptied.
                ConnectorSettingsElementTypeController.ConnectorSettingsTypes.Clear();
                ConnectorSettingsElementTypeController.ElementTypes.Clear();
                ActionProvider.ActionTypes.Clear();
                // Create<object> only runs the constructor; the instance is dropped.
                Create<object>(provider);
                Assert.Equal("SharePoint", ConnectorSettingsElementTypeController.ConnectorSettingsTypes[settingsType]);
                // Guid.Empty has no stored values, so each element reports its default, sorted by
                // SortOrder: nine values, three of them null.
                Assert.Equal(new[] { "https://{name}.sharepoint.com", "Shared Documents", null, null, null, "online", "en-US", "false", "false" },
                    ConnectorSettingsElementTypeController.GetConnectorSettingsElementTypes(Guid.Empty, settingsType).Values.Select(s => s.ElementValue));
                Assert.Equal(actionTypes, ActionProvider.ActionTypes.Values);
            }
            // HostTest's field initializers already created both actions. RegisterActionType
            // replaces an action's attribute list, so creating the document action again leaves 14
            // attributes, not 28.
            Assert.Equal(14, ActionProvider.ActionAttributes[SaveDocument.ActionTypeID()].Count);
            Assert.Equal(new[] { "Site URL", "List" }, ActionProvider.ActionAttributes[SaveList.ActionTypeID()].Take(2));
        }

        [Fact]
        public void DataSourceIsInitializedNamesItsObjectTypesAndTestsTheConnection()
        {
            // A numeric requestTimeout is accepted.
            DataSource.Initialize("SharePoint", new NameValueCollection { { "requestTimeout", "5000" } });
            // NameValueCollection matches keys without regard to case, so this key is read like
            // the one above, and "soon" makes Initialize throw FormatException. A fresh instance
            // keeps DataSource as initialized.
            Assert.Throws<FormatException>(() => Create<SharePointDataSource>("SharePointDataSource").Initialize("SharePoint", new NameValueCollection { { "RequestTimeout", "soon" } }));
            Assert.Equal(new[] { "List", "Documents" }, DataSource.ObjectTypes().Select(t => t.Name));
            Assert.Equal(new[] { ListType, DocumentsType }, DataSource.ObjectTypes().Select(t => t.Id));
            // A site that exists gives true; a site never added makes TestConnection throw
            // WebException rather than return false.
            Assert.True(DataSource.TestConnection(Connection, null, null, false));
            Assert.Throws<WebException>(() => DataSource.TestConnection("siteurl=https://contoso.sharepoint.com/sites/none", null, null, false));
        }

        [Fact]
        public void ListDataSourceGivesTheVisibleFieldsAndTheFilteredItems()
        {
            Execute(context =>
            {
                // The two items get IDs 1 and 2. The '+' in the second value checks that the
                // filter value is matched exactly as written.
                foreach (var department in new[] { "Sales", "Legal + Tax" })
                {
                    var item = context.Web.Lists.GetByTitle("Requests").AddItem(new ListItemCreationInformation());
                    item["Department"] = department;
                    item["Regions"] = new[] { "North", "East" };
                    item.Update();
                }
            });
            // ID and Title come first, then the fields by internal name in the order HostTest
            // added them, so Department appears rather than its title Dept.
            var visible = new[] { "ID", "Title", "Department", "Amount", "Due", "Approved", "Regions", "Topic", "Tags" };
            Assert.Equal(visible, DataSource.GetSchema(Connection, "Requests", ListType, null, null, null, false).Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(visible, DataSource.GetAvailableKeyFields(Connection, "Requests", ListType, null, null, null, false).Columns.Cast<DataColumn>().Select(c => c.ColumnName));

            // Only item 2 matches. IDs come back as text, and the multi-choice value is joined
            // with '|'.
            var rows = DataSource.GetData(Connection, "Requests", ListType, new DataFilter { FieldName = "Department", FieldValue = "Legal + Tax" }, null, null, false);
            Assert.Equal("2", rows.Rows.Cast<DataRow>().Single()["ID"]);
            Assert.Equal("North|East", rows.Rows[0]["Regions"]);
            var all = new DataTable();
            // With no filter, the reader yields both items.
            all.Load(DataSource.GetDataReader(Connection, "Requests", ListType, null, null, null, false));
            Assert.Equal(2, all.Rows.Count);
        }

        [Fact]
        public void DocumentsDataSourceGivesTheFilesOfTheFolderWithADownloadUrl()
        {
            var file = Upload("Report.docx");
            // The folder is given relative to the site, without /sites/forms. The handler test
            // passes the full server-relative NestedFolder, and both are expected to select the
            // same files.
            var folder = new DataFilter { FieldName = "FolderPath", FieldValue = "Shared Documents/Reports/2026" };
            var row = DataSource.GetData(Connection, null, DocumentsType, folder, null, null, false).Rows.Cast<DataRow>().Single();
            // Length is 6 because Content has six bytes. CheckOutType comes back as text, and
            // UniqueId matches the uploaded file.
            Assert.Equal(new object[] { "Report.docx", file.UniqueId, 6L, "Online" }, new[] { row["Name"], row["UniqueId"], row["Length"], row["CheckOutType"] });
            // The link is the Produce URL that HostTest set for the business unit, then the
            // handler page and an eid parameter.
            Assert.StartsWith("http://localhost/Produce/SharePointDownloadHandler.ashx?eid=", (string)row["DownloadUrl"]);
            // Each link is encrypted afresh: the same file's id never gives the same link twice.
            Assert.NotEqual(row["DownloadUrl"], DataSource.GetData(Connection, null, DocumentsType, folder, null, null, false).Rows[0]["DownloadUrl"]);
        }

        [Fact]
        public void SaveDocumentUploadsIntoTheNestedFolderWithContentTypeMetadataAndCheckIn()
        {
            // The content type is written in lower case while the library's type is Report, and
            // the metadata names the Department field by its title Dept.
            var run = Run(DocFolder + "Reports/2026", DocCreateFolder + "false", DocContentType + "report", DocCheckIn + "true", DocCheckInType + "major", DocMetadata + "Dept=Legal");
            run.Documents.Add(new Document { DisplayName = "Form", Extension = ".pdf", Content = Content });
            Assert.Equal(ActionResultType.Success, SaveDocument.Run(run).Result);
            var item = Items("Shared Documents").Single();
            // A single item exists: DisplayName and Extension make the file name Form.pdf inside
            // NestedFolder.
            Assert.Equal(NestedFolder + "/Form.pdf", item["FileRef"]);
            // A major check-in leaves the file checked in, at major version 1.
            Assert.Equal(new object[] { ReportContentTypeId, "Legal", CheckOutType.None, 1 }, new[] { item["ContentTypeId"], item["Department"], item.File.CheckOutType, item.File.MajorVersion });

            // Saved again: the file is found and checked out before it is overwritten.
            Assert.Equal(ActionResultType.Success, SaveDocument.Run(run).Result);
            // Still one item, now at major version 2: the second save replaced the file rather
            // than adding one.
            Assert.Equal(2, Items("Shared Documents").Single().File.MajorVersion);
        }

        [Fact]
        public void SaveListInsertsAnItemThenUpdatesItById()
        {
            // No operation is given, so the item is inserted and gets ID 1; Dept is the title of
            // Department.
            Assert.Equal(ActionResultType.Success, SaveList.Run(Run(ListName + "Requests", ListMetadata + "Dept=Sales", ListMetadata + "Amount=3")).Result);
            // Update with item id 1 changes Department and leaves Amount as the insert stored it;
            // the operation word is also accepted in lower case below.
            Assert.Equal(ActionResultType.Success, SaveList.Run(Run(ListName + "Requests", ListOperation + "Update", ListItemId + "1", ListMetadata + "Department=Legal")).Result);
            // An update without an item id saves nothing, and says so.
            Assert.Equal(ActionResultType.Failure, SaveList.Run(Run(ListName + "Requests", ListOperation + "update", ListMetadata + "Department=Sales")).Result);
            // Single shows that the failed update added no item.
            var item = Items("Requests").Single();
            Assert.Equal(new object[] { 1, "Legal", "3" }, new[] { item["ID"], item["Department"], item["Amount"] });
        }

        [Fact]
        public void DownloadHandlerSendsTheFileOfTheDownloadUrl()
        {
            Upload("Report.docx");
            var row = DataSource.GetData(Connection, null, DocumentsType, new DataFilter { FieldName = "FolderPath", FieldValue = NestedFolder }, null, null, false).Rows[0];
            // The handler gets the link's query string without its leading '?', as a request to
            // that URL would carry it.
            var response = Download(new Uri((string)row["DownloadUrl"]).Query.TrimStart('?'));
            Assert.Equal(Content, response.Body.ToArray());
            // Headers is keyed without regard to case, so the lower-case name finds the header
            // however the response spelled it.
            Assert.Equal("attachment; filename=\"Report.docx\"", response.Headers["content-disposition"]);
        }

        [Fact]
        public void ControllerDownloadGivesTheFileWithThatId()
        {
            // Checked first, because a controller that MVC cannot find would still pass the direct
            // call below.
            Assert.True(typeof(SharePointConnectorController).IsPublic, "MVC only finds public controllers");
            var file = Upload("Report.docx");
            // Download takes the file's UniqueId directly, not an encrypted eid, and its
            // FileStreamResult streams the file's bytes.
            var result = (FileStreamResult)new SharePointConnectorController().Download(file.UniqueId);
            var downloaded = new MemoryStream();
            result.FileStream.CopyTo(downloaded);
            Assert.Equal(Content, downloaded.ToArray());
        }
    }
}
