// The start: does Infiniti's part for the SharePoint connector, in memory, and runs each of its jobs in turn.
// Usage: mono Example.exe <document to save> [name=value ...]
using System;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Web;
using System.Web.Mvc;
using Infiniti.MvcControllers;
using Intelledox.Action;
using Intelledox.Controller;
using Intelledox.Datasource;
using Intelledox.Model;
using Intelledox.Produce;
using Intelledox.QAWizard;
using Intelledox.QAWizard.Design;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;

/// <summary>
/// Runs the connector's data source, two save actions, download handler and MVC controller against
/// in-memory host state and an in-memory site, one section after another. The order matters:
/// section 3 reads the list after the insert of section 6, section 4 reads the folder after the
/// document save of section 5, the update takes its ID from the rows read in section 3, and
/// sections 7 and 8 download the file found in section 4. Exit code 1 comes from a missing argument
/// or an empty folder listing, and 0 from reaching the end.
/// </summary>
class Program
{
    /// <summary>
    /// Must match the URL that LayOutSite registers with Web.Add, or ClientContext finds no web and
    /// its first ExecuteQuery throws a 404 WebException; it is also the value of the first
    /// connector setting.
    /// </summary>
    const string SiteUrl = "https://contoso.sharepoint.com/sites/forms";
    /// <summary>
    /// Gives "siteurl=" followed by SiteUrl, the connection string passed to each data source call.
    /// </summary>
    const string ConnectionString = "siteurl=" + SiteUrl;
    /// <summary>
    /// The one business unit shared by the signed-in user, the Produce URL, the connector settings
    /// and every action run.
    /// </summary>
    static readonly Guid BusinessUnit = new Guid("0CC2007E-3344-4059-B368-9BAD2B9BD42B");
    /// <summary>
    /// Key of the connector settings type whose registration and setting elements section 1 prints.
    /// </summary>
    static readonly Guid SettingsType = new Guid("A0A94217-548F-49B3-9899-9E52DFB7E671");

    static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("Usage: mono Example.exe <document to save> [name=value ...]");
            return 1;
        }
        // The whole file is held in memory, and sections 7 and 8 compare what they download with
        // these bytes.
        var content = System.IO.File.ReadAllBytes(args[0]);
        // Every further argument is one "name=value" string; all of them go to both save actions
        // as metadata, and the first also becomes the list filter in section 3.
        var metadata = args.Skip(1).ToArray();

        // Both set up static in-memory state that later sections depend on: the signed-in user and
        // settings first, then the site with its term set, library and list.
        SetUpHost();
        LayOutSite();

        Console.WriteLine("== 1. Registration");
        // Create throws if the connector assembly or type can't be loaded, and each cast throws
        // InvalidCastException if the created object isn't of that type.
        var dataSource = (DatasourceProvider)Create("MicrosoftSharePointConnector.SharePointDataSource");
        var saveDocument = (ActionProvider)Create("MicrosoftSharePointConnector.SaveDocumentAction");
        var saveList = (ActionProvider)Create("MicrosoftSharePointConnector.SaveListAction");
        var handler = (IHttpHandler)Create("MicrosoftSharePointConnector.SharePointDownloadHandler");
        Console.WriteLine("Connector settings type: " + ConnectorSettingsElementTypeController.ConnectorSettingsTypes[SettingsType]);
        foreach (var setting in ConnectorSettingsElementTypeController.GetConnectorSettingsElementTypes(Guid.Empty, SettingsType).Values)
        {
            Console.WriteLine("  " + setting.Name + " = " + setting.ElementValue);
        }
        foreach (var action in new[] { saveDocument, saveList })
        {
            Console.WriteLine("Action type: " + ActionProvider.ActionTypes[action.ActionTypeID()] + ": " + string.Join(", ", ActionProvider.ActionAttributes[action.ActionTypeID()]));
        }
        Console.WriteLine("Handler: " + handler.GetType().FullName);

        Console.WriteLine("== 2. Data source set-up");
        dataSource.Initialize("SharePoint", new NameValueCollection { { "requestTimeout", "5000" } });
        var objectTypes = dataSource.ObjectTypes();
        Console.WriteLine("Object types: " + string.Join(", ", objectTypes.Select(t => t.Name)));
        Console.WriteLine("TestConnection: " + dataSource.TestConnection(ConnectionString, null, null, false));

        Console.WriteLine("== 5. Save to SharePoint Document Library");
        // The command-line metadata goes in under the first GUID, and each following "guid=value"
        // string becomes one fixed input of the document save.
        var documentRun = NewRun(metadata, "C68B0EC0-1138-4BCC-9A98-C8CC829CEAAF",
            "D2843291-DF30-4D82-BB85-10D941FC21F9=Reports/2026", "89E6FCE7-0703-4ECA-8756-1FEDD76F5DA9=false",
            "BF3DB56B-4944-4FA4-8F71-3ACF27482BCF=Report", "56843584-7516-4459-b74b-087c07a93a27=true",
            "1ada7c65-0fcc-437b-a778-84581dd5f0b7=major", "8e525151-c260-420b-9d82-c58fb9e98e3e=Saved by the example",
            "8ce01dda-e97f-4e8c-92ab-fbe4ac4531e6=true");
        // For "report.docx", DisplayName is "report" and Extension is ".docx", since
        // Path.GetExtension keeps the dot.
        documentRun.Documents.Add(new Document { DisplayName = Path.GetFileNameWithoutExtension(args[0]), Extension = Path.GetExtension(args[0]), Content = content });
        Print(saveDocument.Run(documentRun), documentRun);

        Console.WriteLine("== 6. Save to SharePoint List: insert");
        var insertRun = NewRun(metadata, "170E1989-D3C2-4613-BCBC-29AAF7FE42BA", "480B3ED7-23FF-4819-93DE-30295E0F1352=Requests");
        Print(saveList.Run(insertRun), insertRun);

        // Runs after the insert, so the list read can include the item just saved.
        Console.WriteLine("== 3. Data source \"List\"");
        // First throws InvalidOperationException when the data source offers no object type named
        // "List".
        var listType = objectTypes.First(t => t.Name == "List").Id;
        // Each DataColumn prints as its ColumnName, so this line lists the schema's column names.
        Console.WriteLine("Schema: " + string.Join(", ", dataSource.GetSchema(ConnectionString, "Requests", listType, null, null, null, false).Columns.Cast<DataColumn>()));
        DataFilter filter = null;
        if (metadata.Length > 0)
        {
            // Splitting at the first '=' only keeps any later ones in the value: "Title=a=b" gives
            // the field "Title" and the value "a=b". An argument with no '=' has no given[1] and
            // throws IndexOutOfRangeException.
            var given = metadata[0].Split(new[] { '=' }, 2);
            filter = new DataFilter { FieldName = given[0], FieldValue = given[1] };
            Console.WriteLine("Filter: " + given[0] + " = " + given[1]);
        }
        var rows = dataSource.GetData(ConnectionString, "Requests", listType, filter, null, null, false);
        PrintRows(rows);

        Console.WriteLine("== 6. Save to SharePoint List: update");
        // The update targets the ID of the first row read above, or "1" when that read returned no
        // rows.
        var id = rows.Rows.Count > 0 ? rows.Rows[0]["ID"].ToString() : "1";
        // Unlike the insert, this run takes its single metadata value from here, not from the
        // command line.
        var updateRun = NewRun(new[] { "Title=Updated by the example" }, "170E1989-D3C2-4613-BCBC-29AAF7FE42BA",
            "480B3ED7-23FF-4819-93DE-30295E0F1352=Requests", "F904D295-5562-42A8-A707-668CCAC78399=update", "875B3411-D68B-454A-A835-406999C56FC0=" + id);
        Print(saveList.Run(updateRun), updateRun);
        // Reads again with the same filter, this time through a data reader loaded into a
        // DataTable, so PrintRows can show the item after the update.
        using (var reader = dataSource.GetDataReader(ConnectionString, "Requests", listType, filter, null, null, false))
        {
            var table = new DataTable();
            table.Load(reader);
            PrintRows(table);
        }

        Console.WriteLine("== 4. Data source \"Documents\"");
        // The path is the library and the nested folder that LayOutSite creates.
        var folder = new DataFilter { FieldName = "FolderPath", FieldValue = "Shared Documents/Reports/2026" };
        var documents = dataSource.GetData(ConnectionString, null, objectTypes.First(t => t.Name == "Documents").Id, folder, null, null, false);
        PrintRows(documents);
        // All remaining sections need the first document row, so an empty listing ends the run
        // with exit code 1.
        if (documents.Rows.Count == 0)
        {
            return 1;
        }
        // Checks the saved file directly through the client object model. The item and the content
        // types are queued and fetched in one ExecuteQuery, and First throws if no content type of
        // the library has the item's ContentTypeId.
        using (var context = new ClientContext(SiteUrl))
        {
            // The UniqueId column must hold a Guid, or this cast throws InvalidCastException.
            var item = context.Web.GetFileById((Guid)documents.Rows[0]["UniqueId"]).ListItemAllFields;
            var contentTypes = context.Web.Lists.GetByTitle("Shared Documents").ContentTypes;
            context.Load(item);
            context.Load(contentTypes);
            context.ExecuteQuery();
            Console.WriteLine("Its content type in SharePoint: " + contentTypes.First(ct => ct.Id == (string)item["ContentTypeId"]).Name);
        }

        Console.WriteLine("== 7. Download handler");
        var downloadUrl = new Uri((string)documents.Rows[0]["DownloadUrl"]);
        Console.WriteLine("GET " + downloadUrl);
        // Uri.Query keeps its leading '?', which ProduceRequest.GetRawUrl adds itself, so it is
        // trimmed here: "?a=1" is passed as "a=1".
        var request = new ProduceRequest("SharePointDownloadHandler.ashx", downloadUrl.Query.TrimStart('?'));
        // The handler's status, headers and body are captured by the ProduceRequest behind this
        // HttpContext and read on the next lines.
        handler.ProcessRequest(new HttpContext(request));
        Console.WriteLine("Status " + request.Status + ", " + string.Join(", ", request.Headers.Select(h => h.Key + ": " + h.Value)));
        Console.WriteLine("Downloaded " + request.Body.Length + " bytes, equal to the input: " + request.Body.ToArray().SequenceEqual(content));

        Console.WriteLine("== 8. MVC controller Download");
        // The cast throws InvalidCastException if Download gives any other kind of ActionResult.
        var result = (FileStreamResult)new SharePointConnectorController().Download((Guid)documents.Rows[0]["UniqueId"]);
        var downloaded = new MemoryStream();
        result.FileStream.CopyTo(downloaded);
        Console.WriteLine(result.ContentType + ", " + downloaded.Length + " bytes, equal to the input: " + downloaded.ToArray().SequenceEqual(content));

        Console.WriteLine("== Host event log");
        // Prints what DatasourceProvider.EventLog holds once all sections have run.
        DatasourceProvider.EventLog.ForEach(Console.WriteLine);
        return 0;
    }

    /// <summary>Infiniti's part: a signed-in user of the business unit, its Produce URL and its SharePoint settings.</summary>
    static void SetUpHost()
    {
        // The user GUID is fresh on each run, and the principal set below names the same GUID,
        // which pairs the current thread with this user.
        var user = new User { UserGuid = Guid.NewGuid(), BusinessUnitGuid = BusinessUnit };
        UserController.AddUser(user);
        Thread.CurrentPrincipal = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, user.UserGuid.ToString()) }, "Forms"));
        GlobalOptionsController.SetProduceUrl(BusinessUnit, "http://localhost/Produce/");
        // Each setting is stored for the business unit under an element type GUID; the first holds
        // the same SiteUrl that LayOutSite creates.
        ConnectorSettingsElementTypeController.SetElementValue(BusinessUnit, new Guid("205DAD5C-35AF-497C-BD98-02F8789AFEDE"), SiteUrl);
        ConnectorSettingsElementTypeController.SetElementValue(BusinessUnit, new Guid("0573BE8A-E6F7-46F3-A519-97F0140F4D65"), "forms@contoso.onmicrosoft.com");
        ConnectorSettingsElementTypeController.SetElementValue(BusinessUnit, new Guid("01A34428-E6F4-4B75-A36C-37D40F27263D"), "secret");
        ConnectorSettingsElementTypeController.SetElementValue(BusinessUnit, new Guid("D35C6323-05BD-40F8-95D7-039B302FCBB7"), "true");
    }

    /// <summary>The sub-site: a library with forced check-out, a content type and a nested folder, and a list; both with fields of each kind.</summary>
    static void LayOutSite()
    {
        // Registering the web first lets the ClientContext below find it by URL.
        Web.Add(SiteUrl, "Forms");
        using (var context = new ClientContext(SiteUrl))
        {
            // One term set id is shared by both taxonomy fields, so their values can only be terms
            // created here.
            var topics = Guid.NewGuid();
            // The term set and its terms are only staged. CommitAll, queued after them, applies
            // them when ExecuteQuery runs the batch at the end; if CommitAll were queued before
            // CreateTerm, those terms would stay uncommitted.
            var termSet = TaxonomySession.GetTaxonomySession(context).GetDefaultSiteCollectionTermStore().CreateTermSet(topics);
            foreach (var term in new[] { "Finance", "Legal", "HR" })
            {
                termSet.CreateTerm(term, 1033, Guid.NewGuid());
            }
            TaxonomySession.GetTaxonomySession(context).GetDefaultSiteCollectionTermStore().CommitAll();

            var library = context.Web.Lists.Add("Shared Documents", true);
            // With forced check-out, a newly saved file starts checked out, and overwriting a file
            // that isn't checked out throws SPFileCheckOutException (see File.Save).
            library.ForceCheckout = true;
            library.ContentTypes.Add("Report");
            // Folders.Add returns the new folder, so the chained call nests the second folder
            // inside the first.
            library.RootFolder.Folders.Add("Reports").Folders.Add("2026");
            // The library and the list get the same seven fields: text, number, date, boolean,
            // multi-choice, and a single-value and a multi-value taxonomy field.
            foreach (var list in new[] { library, context.Web.Lists.Add("Requests", false) })
            {
                list.Fields.Add(new Field("Department", "Text"));
                list.Fields.Add(new Field("Amount", "Number"));
                // The internal name is DueDate and the display title is "Due Date".
                list.Fields.Add(new Field("DueDate", "DateTime") { Title = "Due Date" });
                list.Fields.Add(new Field("Approved", "Boolean"));
                list.Fields.Add(new Field("Regions", "MultiChoice"));
                list.Fields.Add(new TaxonomyField("Topic", false, topics));
                list.Fields.Add(new TaxonomyField("Tags", true, topics));
            }
            // Nothing queued on this context reaches the site until this call runs the requests in
            // order.
            context.ExecuteQuery();
        }
    }

    static object Create(string typeName)
    {
        // Type.GetType with true throws when the type or the MicrosoftSharePointConnector assembly
        // can't be found, and the type needs a public parameterless constructor.
        return Activator.CreateInstance(Type.GetType(typeName + ", MicrosoftSharePointConnector", true));
    }

    /// <summary>An action run for the business unit: each "guid=value" input, and the metadata under the metadata attribute.</summary>
    static ActionProperties NewRun(string[] metadata, string metadataAttribute, params string[] inputs)
    {
        var run = new ActionProperties { BusinessUnitGuid = BusinessUnit };
        // Splitting at the first '=' keeps any later '=' in the value, and new Guid throws
        // FormatException when the part before it is not a GUID.
        foreach (var input in inputs.Select(i => i.Split(new[] { '=' }, 2)))
        {
            run.ActionInputs.Add(new ActionInput { ElementTypeId = new Guid(input[0]), OutputValue = input[1] });
        }
        // Metadata inputs come after the fixed ones, each whole string as the value:
        // "Department=HR" and "Amount=5" give two inputs under metadataAttribute with those two
        // values.
        run.ActionInputs.AddRange(metadata.Select(m => new ActionInput { ElementTypeId = new Guid(metadataAttribute), OutputValue = m }));
        return run;
    }

    static void Print(Intelledox.Action.ActionResult result, ActionProperties run)
    {
        // Shows the result, then every message left on the run's wizard with its level.
        Console.WriteLine("Result: " + result.Result);
        run.Wizard.Messages.ForEach(m => Console.WriteLine("  [" + m.Level + "] " + m.Text));
    }

    static void PrintRows(DataTable table)
    {
        Console.WriteLine(table.Rows.Count + " row(s)");
        foreach (DataRow row in table.Rows)
        {
            // Columns holding DBNull are left out, so a row with Title "A" and no Amount prints as
            // "Title=A".
            Console.WriteLine("  " + string.Join("; ", table.Columns.Cast<DataColumn>().Where(c => row[c] != DBNull.Value).Select(c => c.ColumnName + "=" + row[c])));
        }
    }
}
