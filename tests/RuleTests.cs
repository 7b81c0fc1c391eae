/*
 * Checks the rules inside the connector that the end-to-end jobs rest on. These cover how data
 * filters select list items, and how connection strings, action inputs and wizard metadata become
 * settings. They also cover how credentials and booleans are chosen, and how metadata is written
 * for each field type. Other checks cover what each job does when a site, list, item, folder or
 * file is missing. Query rules are checked by adding items and comparing the IDs that GetData
 * returns. Settings parsing is reached through CallPrivate on the providers' non-public
 * GetConnectorSettings. Failures are read from the action result, the wizard's messages, the data
 * source event log or the handler's response body.
 */
using System;
using System.Data;
using System.Linq;
using System.Net;
using Intelledox.Action;
using Intelledox.Controller;
using Intelledox.Datasource;
using Intelledox.QAWizard;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using Xunit;
using static Intelledox.Datasource.ComparisonType;

namespace MicrosoftSharePointConnector.Tests
{
    /// <summary>The rules, branches and error paths that the jobs rest on.</summary>
    public class RuleTests : HostTest
    {
        /// <summary>
        /// DataFilterType keeps its default, Comparison, the enum's first value.
        /// </summary>
        private static DataFilter Where(string field, ComparisonType comparison, string value)
        {
            return new DataFilter { FieldName = field, CompareType = comparison, FieldValue = value };
        }

        private static DataFilter Clause(ClauseType type, params DataFilter[] subFilters)
        {
            var clause = new DataFilter { DataFilterType = type };
            clause.SubFilters.AddRange(subFilters);
            return clause;
        }

        /// <summary>
        /// Joins the returned IDs with commas in the order GetData gives them; no match gives the
        /// empty string.
        /// </summary>
        private string Ids(DataFilter filter)
        {
            return string.Join(",", DataSource.GetData(Connection, "Requests", ListType, filter, null, null, false).Rows.Cast<DataRow>().Select(r => r["ID"]));
        }

        [Fact]
        public void DataFiltersBecomeCamlThatSelectsTheItems()
        {
            Execute(context =>
            {
                var list = context.Web.Lists.GetByTitle("Requests");
                // The items get IDs 1 Alpha, 2 Beta and 3 Alphabet. Department is a text field
                // holding "9" and "10". Item 3 leaves every field but Title empty.
                foreach (var values in new[] { new object[] { "Alpha", "9", 5, new DateTime(2026, 1, 10, 9, 30, 0), true }, new object[] { "Beta", "10", 50, new DateTime(2026, 2, 1), false }, new object[] { "Alphabet", null, null, null, null } })
                {
                    var item = list.AddItem(new ListItemCreationInformation());
                    item["Title"] = values[0];
                    item["Department"] = values[1];
                    item["Amount"] = values[2];
                    item["Due"] = values[3];
                    item["Approved"] = values[4];
                    item.Update();
                }
            });

            // Equal on text ignores case and matches the whole value, so "alpha" finds Alpha but
            // not Alphabet.
            Assert.Equal("1", Ids(Where("Title", Equal, "alpha")));
            Assert.Equal("2,3", Ids(Where("Title", NotEqual, "Alpha")));
            // Amounts are 5, 50 and none. So > 5 gives 2, >= 5 gives 1 and 2, and item 3, with no
            // amount, matches no comparison.
            Assert.Equal("2", Ids(Where("Amount", GreaterThan, "5")));
            Assert.Equal("1,2", Ids(Where("Amount", GreaterThanEqual, "5")));
            Assert.Equal("1", Ids(Where("Amount", LessThan, "50")));
            Assert.Equal("1,2", Ids(Where("Amount", LessThanEqual, "50")));
            // Contains "phab" finds only Alphabet, while Like matches from the start, so "Alph"
            // finds Alpha and Alphabet.
            Assert.Equal("3", Ids(Where("Title", Contains, "phab")));
            Assert.Equal("1,3", Ids(Where("Title", Like, "Alph")));
            // Only Beta's due date falls on 2026-02-01.
            Assert.Equal("2", Ids(Where("Due", OverlapAvailable, "2026-02-01")));

            // Prefixes set the value's type: a number, text, a date alone or a date and time.
            Assert.Equal("1,2", Ids(Where("Department", GreaterThan, "n:8")));
            // Department holds "9" and "10". With n:8 they compare as numbers, 9 > 8 and 10 > 8,
            // giving 1,2. With s:8 they compare as text: "9" > "8", but "10" < "8" since '1' sorts
            // before '8', giving 1.
            Assert.Equal("1", Ids(Where("Department", GreaterThan, "s:8")));
            // d: keeps only the date, so 18:00 is ignored and Alpha's 2026-01-10 matches. dt:
            // compares the time too, so 09:30 matches Alpha and 18:00 matches nothing.
            Assert.Equal("1", Ids(Where("Due", Equal, "d:2026-01-10 18:00")));
            Assert.Equal("1", Ids(Where("Due", Equal, "dt:2026-01-10 09:30")));
            Assert.Equal("", Ids(Where("Due", Equal, "dt:2026-01-10 18:00")));

            // {null}, in either case, tests for an empty field: Equal finds only item 3, and
            // NotEqual finds the two items with an amount.
            Assert.Equal("3", Ids(Where("Amount", Equal, "{null}")));
            Assert.Equal("1,2", Ids(Where("Amount", NotEqual, "{NULL}")));

            // Like "A" gives 1 and 3, Amount < 100 gives 1 and 2, and t:true gives a true
            // Approved, which only Alpha has; together they leave 1.
            Assert.Equal("1", Ids(Clause(ClauseType.ANDs, Where("Title", Like, "A"), Where("Amount", LessThan, "100"), Where("Approved", Equal, "t:true"))));
            // Beta gives 2; the nested AND of a title starting Alph with no amount gives 3; OR
            // joins them as 2,3.
            Assert.Equal("2,3", Ids(Clause(ClauseType.ORs, Where("Title", Equal, "Beta"), Clause(ClauseType.ANDs, Where("Title", Like, "Alph"), Where("Amount", Equal, "{null}")))));
        }

        [Fact]
        public void ConnectionStringGivesTheSettings()
        {
            var settings = (ConnectorHelper.ConnectorSettings)CallPrivate(DataSource, "GetConnectorSettings", "siteurl=https://x/sites/a/;version=2007;userid=corp\\jane;pwd=p1", "", "");
            Assert.Equal(new[] { "https://x/sites/a", "2010", "corp", "jane", "p1" }, new[] { settings.SiteUrl, settings.Version, settings.Domain, settings.Username, settings.Password });

            // The non-empty username and password arguments win over those in the string, while
            // domain and version 2013 come from the string.
            settings = (ConnectorHelper.ConnectorSettings)CallPrivate(DataSource, "GetConnectorSettings", "siteurl=https://x;version=2013;username=joe;password=p;domain=d", "amy", "p2");
            Assert.Equal(new[] { "https://x", "2013", "d", "amy", "p2" }, new[] { settings.SiteUrl, settings.Version, settings.Domain, settings.Username, settings.Password });
        }

        [Fact]
        public void DocumentActionSettingsTakeAttributesOverDefaults()
        {
            // The library input is empty, so the library Docs and the folder Reports/2026 are
            // taken from the folder's full URL under the site. The version falls back to the
            // registered default, online.
            var run = Run(DocSiteUrl + "https://x/sites/b/", DocLibrary, DocFolder + "https://x/sites/b/Docs/Reports/2026", DocMetadata + "Department=Attribute");
            // The wizard supplies Department, under an id with a :Text suffix, and Topic. The
            // attribute's Department value wins, and Topic's surrounding spaces are trimmed.
            run.Wizard.Metadata.Add(new MetaData { ID = "Department:Text", Value = "Wizard" });
            run.Wizard.Metadata.Add(new MetaData { ID = "Topic", Value = " Finance " });
            var settings = (ConnectorHelper.ConnectorSettings)CallPrivate(SaveDocument, "GetConnectorSettings", run);
            Assert.Equal(new[] { "https://x/sites/b", "Docs", "Reports/2026", "online", "Attribute", "Finance" },
                new[] { settings.SiteUrl, settings.DocumentLibrary, settings.Folder, settings.Version, settings.Metadata["Department"], settings.Metadata["Topic"] });
            // With no check-in type given, a minor check-in is chosen.
            Assert.Equal(CheckinType.MinorCheckIn, settings.SPCheckInType);

            // Words and numbers both name the type, ignoring case and surrounding spaces: minor or
            // 0, overwrite or 2, and major.
            foreach (var (word, type) in new[] { ("minor", CheckinType.MinorCheckIn), ("0", CheckinType.MinorCheckIn), (" Overwrite ", CheckinType.OverwriteCheckIn), ("2", CheckinType.OverwriteCheckIn), ("major", CheckinType.MajorCheckIn) })
            {
                Assert.Equal(type, ((ConnectorHelper.ConnectorSettings)CallPrivate(SaveDocument, "GetConnectorSettings", Run(DocCheckInType + word))).SPCheckInType);
            }
        }

        [Fact]
        public void CredentialsFollowTheVersionAndDomainAndBooleansAreParsed()
        {
            // One context is reused, so each call replaces what the previous one set.
            var context = new ClientContext(SiteUrl);
            // No user name gives anonymous access.
            ConnectorHelper.SetSharePointCredentials(context, new ConnectorHelper.ConnectorSettings());
            Assert.Equal(ClientAuthenticationMode.Anonymous, context.AuthenticationMode);
            // A user with no domain and no version gets SharePoint Online credentials.
            ConnectorHelper.SetSharePointCredentials(context, new ConnectorHelper.ConnectorSettings { Username = "jane", Password = "p" });
            Assert.Equal("jane", ((SharePointOnlineCredentials)context.Credentials).UserName);
            // A domain with version 2013 gives network credentials that carry that domain.
            ConnectorHelper.SetSharePointCredentials(context, new ConnectorHelper.ConnectorSettings { Username = "jane", Password = "p", Domain = "corp", Version = "2013" });
            Assert.Equal("corp", ((NetworkCredential)context.Credentials).Domain);
            // Version 2010 without a domain switches to forms authentication, with the user as the
            // login name.
            ConnectorHelper.SetSharePointCredentials(context, new ConnectorHelper.ConnectorSettings { Username = "jane", Password = "p", Version = "2010" });
            Assert.Equal(ClientAuthenticationMode.FormsAuthentication, context.AuthenticationMode);
            Assert.Equal("jane", context.FormsAuthenticationLoginInfo.LoginName);

            // -2 counts as true while 0 does not; empty, null and unknown words give false.
            Assert.All(new[] { "yes", "Y", "t", "TRUE", "-2" }, value => Assert.True(ConnectorHelper.ParseBoolean(value)));
            Assert.All(new[] { "no", "0", "", null, "maybe" }, value => Assert.False(ConnectorHelper.ParseBoolean(value)));
        }

        [Fact]
        public void MetadataIsSetByFieldTypeAndMissingTermsAreCreatedOnlyOnRequest()
        {
            var settings = new ConnectorHelper.ConnectorSettings { DebugMode = true };
            foreach (var pair in new[] { "Dept=Sales", "Amount=7", "Due=2026-03-04", "Approved=y", "Regions=North|East", "Topic=finance", "Tags=Finance|New", "Unknown=x" })
            {
                // Split('=') keeps each whole value here, since none of these values contains a
                // second '='.
                settings.Metadata.Add(pair.Split('=')[0], pair.Split('=')[1]);
            }
            var wizard = new WizardSession();
            // All the fields are written onto one new item in a single batch.
            Execute(context => ConnectorHelper.SetMetadataFields(context, context.Web.Lists.GetByTitle("Requests").AddItem(new ListItemCreationInformation()), settings, wizard));
            var item = Items("Requests").Single();
            // Text and number values are stored as given, the date is parsed, and y reads as true;
            // Regions splits on '|' into two choices.
            Assert.Equal(new object[] { "Sales", "7", new DateTime(2026, 3, 4), true }, new[] { item["Department"], item["Amount"], item["Due"], item["Approved"] });
            Assert.Equal(new[] { "North", "East" }, item["Regions"]);
            // The lower-case finance resolves to the Finance term created in HostTest.
            Assert.Equal(Finance.ToString(), ((TaxonomyFieldValue)item["Topic"]).TermGuid);
            // New is not a term in the set and CreateMissingTerms is not set, so only Finance is
            // kept.
            Assert.Equal(new[] { "Finance" }, ((TaxonomyFieldValue[])item["Tags"]).Select(v => v.Label));
            // An unknown field name is skipped with a wizard message instead of failing the write.
            Assert.Contains(wizard.Messages, m => m.Text == "--> Field name 'Unknown' not found and will be ignored.");

            settings = new ConnectorHelper.ConnectorSettings { CreateMissingTerms = true };
            settings.Metadata.Add("Tags", "Finance|New");
            // With CreateMissingTerms set, New is added to the term set, and item 1, written
            // above, gets both tags.
            Execute(context => ConnectorHelper.SetMetadataFields(context, context.Web.Lists.GetByTitle("Requests").GetItemById("1"), settings, wizard));
            Assert.Equal(new[] { "Finance", "New" }, ((TaxonomyFieldValue[])Items("Requests").Single()["Tags"]).Select(v => v.Label));
        }

        [Fact]
        public void ActionsReportAMissingSiteListItemOrFolder()
        {
            // A site that does not exist fails the run with a single message carrying the 404
            // status.
            var run = Run(DocSiteUrl + "https://contoso.sharepoint.com/sites/none");
            Assert.Equal(ActionResultType.Failure, SaveDocument.Run(run).Result);
            Assert.Contains("(404)", run.Wizard.Messages.Single().Text);

            // A missing list fails the action with a message naming the list and the site.
            run = Run(ListName + "Missing", ListMetadata + "Dept=x");
            Assert.Equal(ActionResultType.Failure, SaveList.Run(run).Result);
            Assert.Equal("List 'Missing' does not exist at site with URL '" + SiteUrl + "'.", run.Wizard.Messages.Last().Text);
            // The data source does not throw for the same list: it returns a table with no columns
            // and logs the error at level 3.
            Assert.Equal(0, DataSource.GetData(Connection, "Missing", ListType, null, null, null, false).Columns.Count);
            Assert.StartsWith("[3] Error in SharePoint Data Source querying 'Missing'", DatasourceProvider.EventLog.Last());

            // Updating item 9, which does not exist, fails.
            run = Run(ListName + "Requests", ListOperation + "update", ListItemId + "9");
            Assert.Equal(ActionResultType.Failure, SaveList.Run(run).Result);
            // An empty list name throws ApplicationException out of Run instead of returning
            // Failure.
            Assert.Throws<ApplicationException>(() => SaveList.Run(Run(ListName)));

            // The folder does not exist and folder creation is not requested, so nothing is saved.
            run = Run(DocFolder + "Drafts/2027");
            run.Documents.Add(new Document { DisplayName = "Form", Extension = ".pdf", Content = Content });
            Assert.Equal(ActionResultType.Failure, SaveDocument.Run(run).Result);
            Assert.Equal("Folder not found 'Drafts/2027'.", run.Wizard.Messages.Last().Text);
            // Adding the create-folder input to the same run makes the next save create
            // Drafts/2027 and succeed; Single confirms that the failed save left no item.
            run.ActionInputs.AddRange(Run(DocCreateFolder + "true").ActionInputs);
            Assert.Equal(ActionResultType.Success, SaveDocument.Run(run).Result);
            Assert.Equal("/sites/forms/Shared Documents/Drafts/2027/Form.pdf", Items("Shared Documents").Single()["FileRef"]);
        }

        [Fact]
        public void DownloadHandlerRefusesABadIdAndReportsAMissingFile()
        {
            // An eid that cannot be read gives the permission message in the response body.
            Assert.Equal("You don't have permission to access this resource.", System.Text.Encoding.UTF8.GetString(Download("eid=bad").Body.ToArray()));
            // A good link, but the business unit's site no longer holds the file.
            Upload("Report.docx");
            // The link is made while the business unit's site setting still points at SiteUrl.
            var link = (string)DataSource.GetData(Connection, null, DocumentsType, new DataFilter { FieldName = "FolderPath", FieldValue = NestedFolder }, null, null, false).Rows[0]["DownloadUrl"];
            // The archive sub-site is added before the setting is pointed at it.
            Web.Add(SiteUrl + "/archive", "Archive");
            ConnectorSettingsElementTypeController.SetElementValue(BusinessUnit, new Guid("205DAD5C-35AF-497C-BD98-02F8789AFEDE"), SiteUrl + "/archive");
            Assert.Equal("Requested file could not be found.", System.Text.Encoding.UTF8.GetString(Download(new Uri(link).Query.TrimStart('?')).Body.ToArray()));
        }
    }
}
