/*
 * Before each test, sets up what the Infiniti host and a SharePoint site would hold, and gives the
 * tests ways to drive the connector as the host does. The constructor signs in a user of
 * BusinessUnit and gives that unit a Produce URL and a site setting. It then lays out a term set,
 * a Shared Documents library with a Reports/2026 folder, and a Requests list carrying the same
 * seven fields. Site work goes through one-batch calls on a fresh ClientContext each time. Action
 * runs and handler requests are built the way the host would hand them over, and non-public
 * methods are reached by reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Claims;
using System.Threading;
using System.Web;
using Intelledox.Action;
using Intelledox.Controller;
using Intelledox.Model;
using Intelledox.Produce;
using Intelledox.QAWizard.Design;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;

// The host's registries are shared, as in Infiniti: one test at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MicrosoftSharePointConnector.Tests
{
    /// <summary>Does Infiniti's part for each test: a signed-in user of the business unit, its Produce URL and SharePoint settings, the
    /// connector's classes created by type name, and a freshly laid-out sub-site.</summary>
    public abstract class HostTest
    {
        /// <summary>
        /// Every batch opens its ClientContext on this URL; Connection wraps it in the siteurl=
        /// form that the data source tests pass as a connection string.
        /// </summary>
        protected const string SiteUrl = "https://contoso.sharepoint.com/sites/forms";
        protected const string Connection = "siteurl=" + SiteUrl;
        /// <summary>
        /// Server-relative path of the Reports/2026 folder that the constructor creates in Shared
        /// Documents under /sites/forms. Upload writes here, and saved FileRef values are compared
        /// against it.
        /// </summary>
        protected const string NestedFolder = "/sites/forms/Shared Documents/Reports/2026";
        protected static readonly Guid BusinessUnit = new Guid("0CC2007E-3344-4059-B368-9BAD2B9BD42B");
        /// <summary>
        /// Passed as the object type to choose between list items and library files; JobTests
        /// expects ObjectTypes to report them in this order, list first.
        /// </summary>
        protected static readonly Guid ListType = new Guid("3a35818e-b392-441c-8659-db5f551bbda2");
        protected static readonly Guid DocumentsType = new Guid("2cedc6d4-d51a-403b-ac23-7d415c026716");
        // Attributes of the document action, then of the list action, each written "id=" for Run.
        protected const string DocSiteUrl = "27593004-C160-43E9-9DA8-29920B323B7F=", DocLibrary = "8C92E376-9DEF-41EE-AFC9-DD1C62731FBE=",
            DocFolder = "D2843291-DF30-4D82-BB85-10D941FC21F9=", DocCreateFolder = "89E6FCE7-0703-4ECA-8756-1FEDD76F5DA9=",
            DocContentType = "BF3DB56B-4944-4FA4-8F71-3ACF27482BCF=", DocCheckIn = "56843584-7516-4459-b74b-087c07a93a27=",
            DocCheckInType = "1ada7c65-0fcc-437b-a778-84581dd5f0b7=", DocMetadata = "C68B0EC0-1138-4BCC-9A98-C8CC829CEAAF=";
        protected const string ListName = "480B3ED7-23FF-4819-93DE-30295E0F1352=", ListItemId = "875B3411-D68B-454A-A835-406999C56FC0=",
            ListMetadata = "170E1989-D3C2-4613-BCBC-29AAF7FE42BA=", ListOperation = "F904D295-5562-42A8-A707-668CCAC78399=";
        /// <summary>
        /// Six bytes of file content. Downloads are compared with it byte for byte, and an uploaded
        /// file is expected to report a Length of 6.
        /// </summary>
        protected static readonly byte[] Content = { 37, 80, 68, 70, 0, 255 };
        /// <summary>
        /// New guids for each test instance, so users and term ids differ from test to test; Topics
        /// and Finance are the term set and its one term created in the constructor.
        /// </summary>
        protected readonly Guid UserGuid = Guid.NewGuid();
        protected readonly Guid Topics = Guid.NewGuid();
        protected readonly Guid Finance = Guid.NewGuid();
        /// <summary>
        /// Set by the constructor to the id of the Report content type added to Shared Documents,
        /// to compare with a saved item's ContentTypeId.
        /// </summary>
        protected string ReportContentTypeId;
        /// <summary>
        /// Field initializers run before the constructor body, so these three connector objects are
        /// created before the user, Produce URL and site exist.
        /// </summary>
        internal readonly SharePointDataSource DataSource = Create<SharePointDataSource>("SharePointDataSource");
        internal readonly SaveDocumentAction SaveDocument = Create<SaveDocumentAction>("SaveDocumentAction");
        internal readonly SaveListAction SaveList = Create<SaveListAction>("SaveListAction");

        protected HostTest()
        {
            // The principal on the next line names this same guid, so looking up the current user
            // through UserController.GetUser resolves to BusinessUnit.
            UserController.AddUser(new User { UserGuid = UserGuid, BusinessUnitGuid = BusinessUnit });
            // A ClaimsIdentity with a non-empty authentication type reports IsAuthenticated as
            // true, so the thread's principal counts as signed in.
            Thread.CurrentPrincipal = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, UserGuid.ToString()) }, "Forms"));
            // Document rows are expected to build their DownloadUrl from this value followed by
            // the handler's page name.
            GlobalOptionsController.SetProduceUrl(BusinessUnit, "http://localhost/Produce/");
            // Stores SiteUrl as this business unit's value for the setting with this id; RuleTests
            // later points the same setting at another site.
            ConnectorSettingsElementTypeController.SetElementValue(BusinessUnit, new Guid("205DAD5C-35AF-497C-BD98-02F8789AFEDE"), SiteUrl);

            Web.Add(SiteUrl, "Forms");
            Execute(context =>
            {
                var store = TaxonomySession.GetTaxonomySession(context).GetDefaultSiteCollectionTermStore();
                store.CreateTermSet(Topics).CreateTerm("Finance", 1033, Finance);
                store.CommitAll();
                var library = context.Web.Lists.Add("Shared Documents", true);
                library.ForceCheckout = true;
                ReportContentTypeId = library.ContentTypes.Add("Report").Id;
                // Creates Reports and then 2026 inside the library's root folder, giving the path
                // held in NestedFolder.
                library.RootFolder.Folders.Add("Reports").Folders.Add("2026");
                // Both the library and the Requests list get the same fields in the same order.
                // After ID and Title, this is the column order the data source tests expect.
                foreach (var list in new[] { library, context.Web.Lists.Add("Requests", false) })
                {
                    // The internal name is Department and the title is Dept, so tests can name the
                    // field either way.
                    list.Fields.Add(new Field("Department", "Text") { Title = "Dept" });
                    list.Fields.Add(new Field("Amount", "Number"));
                    list.Fields.Add(new Field("Due", "DateTime"));
                    list.Fields.Add(new Field("Approved", "Boolean"));
                    list.Fields.Add(new Field("Regions", "MultiChoice"));
                    // Topic holds one term and Tags several; both draw on the Topics term set.
                    list.Fields.Add(new TaxonomyField("Topic", false, Topics));
                    list.Fields.Add(new TaxonomyField("Tags", true, Topics));
                }
            });
        }

        /// <summary>
        /// Loads the type by assembly-qualified name and runs its parameterless constructor. With
        /// throwOnError true, a missing type throws instead of giving null, and the cast throws
        /// InvalidCastException if the type is not a T.
        /// </summary>
        internal static T Create<T>(string className)
        {
            return (T)Activator.CreateInstance(Type.GetType("MicrosoftSharePointConnector." + className + ", MicrosoftSharePointConnector", true));
        }

        /// <summary>Sends one batch of requests to the site, as a SharePoint user would.</summary>
        protected static void Execute(Action<ClientContext> requests)
        {
            // The requests queue on the context and go out together when ExecuteQuery runs; the
            // using block disposes the context after that one batch.
            using (var context = new ClientContext(SiteUrl))
            {
                requests(context);
                context.ExecuteQuery();
            }
        }

        protected static List<ListItem> Items(string list)
        {
            // Assigned inside the lambda and filled by ExecuteQuery, so ToList runs only after
            // Execute has returned with the items loaded.
            ListItemCollection items = null;
            Execute(context => context.Load(items = context.Web.Lists.GetByTitle(list).GetItems(CamlQuery.CreateAllItemsQuery())));
            return items.ToList();
        }

        /// <summary>
        /// Adds a file holding Content to NestedFolder under the given name, and returns the file
        /// object from that batch; tests read its UniqueId.
        /// </summary>
        protected static File Upload(string name)
        {
            File file = null;
            Execute(context => file = context.Web.GetFolderByServerRelativeUrl(NestedFolder).Files.Add(new FileCreationInformation { Url = name, Content = Content }));
            return file;
        }

        /// <summary>An action run for the business unit, with inputs written "attribute id=value".</summary>
        protected static ActionProperties Run(params string[] inputs)
        {
            var run = new ActionProperties { BusinessUnitGuid = BusinessUnit };
            // Each input splits at its first '=' only, so DocMetadata + "Dept=Legal" gives the
            // attribute id and the value Dept=Legal. An input with no '=' leaves a single part,
            // and i[1] throws IndexOutOfRangeException. An id that is not a guid throws
            // FormatException.
            run.ActionInputs.AddRange(inputs.Select(i => i.Split(new[] { '=' }, 2)).Select(i => new ActionInput { ElementTypeId = new Guid(i[0]), OutputValue = i[1] }));
            return run;
        }

        /// <summary>A GET of the download handler that the Produce site's web.config maps, with its response flushed.</summary>
        protected static ProduceRequest Download(string query)
        {
            // The page name makes the request path /Produce/SharePointDownloadHandler.ashx; the
            // query is passed without a leading '?'.
            var request = new ProduceRequest("SharePointDownloadHandler.ashx", query);
            var context = new HttpContext(request);
            // The handler is created by type name and called directly, with no configuration or
            // pipeline in between.
            Create<IHttpHandler>("SharePointDownloadHandler").ProcessRequest(context);
            // HttpResponse buffers its output, so without this Flush the status, headers and body
            // would not reach the ProduceRequest that the test reads.
            context.Response.Flush();
            return request;
        }

        internal static object CallPrivate(object target, string method, params object[] args)
        {
            // If no such method exists, GetMethod gives null and Invoke throws
            // NullReferenceException. If overloads share the name, GetMethod throws
            // AmbiguousMatchException.
            return target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
        }
    }
}
