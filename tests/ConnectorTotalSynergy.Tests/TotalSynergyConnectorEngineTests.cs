using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Contracts;
using Contracts.Data;
using Contracts.Data.ImportModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TotalSynergyApi;
using Xunit;

namespace ConnectorTotalSynergy.Tests
{
    public class TotalSynergyConnectorEngineTests
    {
        /// <summary>
        /// The static initializer runs StartApi once, the first time the class is used, so every
        /// test talks to the same server on the same port.
        /// </summary>
        private static readonly int _port = StartApi();
        /// <summary>
        /// Token expiry settings are read and written in this layout with the invariant culture.
        /// For example, 5 March 2026 at 14:07:09 becomes "5/03/2026 2:07:09 PM". The ParseExact
        /// check below throws unless the engine stores expiry exactly this way.
        /// </summary>
        private const string _date_format = "d/MM/yyyy h:mm:ss tt";

        public TotalSynergyConnectorEngineTests()
        {
            // a server culture whose date and time separators and AM/PM designators differ from the invariant ones
            CultureInfo.CurrentCulture = new CultureInfo("fi-FI");
        }

        /// <summary>
        /// Discards every message, so log output has no effect on any result.
        /// </summary>
        private class SilentLogger : ILogger
        {
            public void LogMessage(string message, LogLevel level)
            {
            }
        }

        /// <summary>
        /// Forwards every call to the real TotalSynergyService except a request for page 2 of
        /// projects, which throws a WebException as a timeout would. The engine takes it through
        /// the constructor that accepts a service.
        /// </summary>
        private class FailingProjectsPageService : ITotalSynergyService
        {
            private readonly TotalSynergyService _service = new TotalSynergyService();

            public string GetToken(string application_public_key, string application_private_key, string token_url, string token_code, out string token_expiry, out string refresh_token)
            {
                return _service.GetToken(application_public_key, application_private_key, token_url, token_code, out token_expiry, out refresh_token);
            }

            public string RefreshToken(string application_public_key, string application_private_key, string refresh_token_url, string refresh_token, out string token_expiry, out string new_refresh_token)
            {
                return _service.RefreshToken(application_public_key, application_private_key, refresh_token_url, refresh_token, out token_expiry, out new_refresh_token);
            }

            public string GetData(string url, string token)
            {
                // Both parts must match. That lets page 1 of projects and every other endpoint
                // through, and it relies on page following another query parameter with "&".
                if (url.Contains("/Projects?") && url.Contains("&page=2"))
                    throw new WebException("The operation has timed out");
                return _service.GetData(url, token);
            }
        }

        /// <summary>
        /// Binding a throwaway listener to port 0 lets the system pick a free port. Stopping it
        /// releases the port so the HttpListener can take it.
        /// </summary>
        private static int StartApi()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            new TotalSynergyApiServer(port, Path.Combine(AppContext.BaseDirectory, "data.json"));
            return port;
        }

        private static JObject LoadRun()
        {
            return JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "connector.json")).Replace("127.0.0.1:5080", "127.0.0.1:" + _port));
        }

        /// <summary>
        /// When settings is null, settings.json is loaded anew for each engine. A passed dictionary
        /// is handed over itself, and the token tests read back what the engine wrote into it.
        /// </summary>
        private static TotalSynergyConnectorEngine CreateEngine(ConnectorRunType run_type = ConnectorRunType.ManualSync, Dictionary<string, string> settings = null, params ConnectorMappingEntityType[] excluded)
        {
            JObject run = LoadRun();
            TotalSynergyConnectorEngine engine = new TotalSynergyConnectorEngine(run["connector"].ToObject<ConnectorInfo>(), new SilentLogger(), run_type,
                run["manual_mode_settings"].ToObject<List<ConnectorManualModeSetting>>(),
                excluded.Select(e => new ConnectorMappingExclusion { entity_type = e }).ToList());
            engine.RequiredServerSettings = settings ?? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "settings.json")));
            return engine;
        }

        /// <summary>
        /// Gives the value of the attribute with that id, or null when the entity has none. It
        /// throws if Attributes itself is null.
        /// </summary>
        private static object Attrib(ImportEntity entity, int attribute_id)
        {
            return entity.Attributes.FirstOrDefault(a => a.AttributeID == attribute_id)?.Value;
        }

        /// <summary>
        /// The first run has no token yet and must acquire one. It then leaves the access token,
        /// refresh token and an expiry in the future in the settings.
        /// </summary>
        [Fact]
        public void Token_IsAcquiredStoredReusedAndRenewedWithRefreshToken()
        {
            TotalSynergyConnectorEngine first = CreateEngine();
            first.ExtractData();
            Dictionary<string, string> settings = first.RequiredServerSettings;
            string token = settings["TotlSynergyAccessToken"];
            Assert.False(string.IsNullOrEmpty(token));
            Assert.False(string.IsNullOrEmpty(settings["TotlSynergyRefreshToken"]));
            Assert.True(DateTime.ParseExact(settings["TotlSynergyTokenExpiry"], _date_format, CultureInfo.InvariantCulture) > DateTime.UtcNow);

            // The same settings with an unexpired token must be reused unchanged, and contacts
            // from every page still arrive.
            ModelRoot model = CreateEngine(settings: settings).ExtractData();
            Assert.Equal(token, settings["TotlSynergyAccessToken"]);
            Assert.Equal(5, model.Contacts.Count);

            // An expiry one minute in the past forces a renewal, so the stored access token must
            // change.
            settings["TotlSynergyTokenExpiry"] = DateTime.UtcNow.AddMinutes(-1).ToString(_date_format, CultureInfo.InvariantCulture);
            model = CreateEngine(settings: settings).ExtractData();
            Assert.NotEqual(token, settings["TotlSynergyAccessToken"]);
            Assert.Equal(5, model.Contacts.Count);
        }

        /// <summary>
        /// Both access and refresh tokens have expired a day ago, whether or not a request code is
        /// present. The run must stop with the given message either way.
        /// </summary>
        [Theory]
        [InlineData(false, "Please login to Total Synergy from oblazo")]
        [InlineData(true, "the refresh access token is expired")]
        public void Token_MissingCodeOrExpiredRefreshToken_StopsAndClearsTokens(bool has_code, string message)
        {
            string past = DateTime.UtcNow.AddDays(-1).ToString(_date_format, CultureInfo.InvariantCulture);
            Dictionary<string, string> settings = new Dictionary<string, string>
            {
                ["TotlSynergyRequestTokenCode"] = has_code ? "demo-request-code" : "",
                ["TotlSynergyAccessToken"] = "old-token",
                ["TotlSynergyTokenExpiry"] = past,
                ["TotlSynergyRefreshToken"] = "old-refresh-token",
                ["TotlSynergyRefreshTokenExpiry"] = past,
                ["TotlSynergyLastUpdatedDate"] = ""
            };
            // xUnit's Assert.Throws demands exactly Exception, not a subtype. The settings must
            // also have both tokens blanked afterwards.
            Exception ex = Assert.Throws<Exception>(() => CreateEngine(settings: settings).ExtractData());
            Assert.Contains(message, ex.Message);
            Assert.Equal("", settings["TotlSynergyAccessToken"]);
            Assert.Equal("", settings["TotlSynergyRefreshToken"]);
        }

        /// <summary>
        /// Three projects spread over pages, with names kept with their repeated spaces.
        /// </summary>
        [Fact]
        public void Projects_AreImportedFromEveryPageWithContactsAndCustomFields()
        {
            ModelRoot model = CreateEngine().ExtractData();
            Assert.Equal(new[] { "Harbour  Tower   Stage 1", "Riverside Library", "Office Fitout" }, model.Projects.Select(p => p.Name));
            Project harbour = model.Projects[0];
            Project library = model.Projects[1];
            // The identities appear in the order the engine adds them: id, job number, then name.
            Assert.Equal(new[] { "101", "J-1001", "Harbour  Tower   Stage 1" }, ((MultipleIdentity)harbour.Identity).Identities.Select(i => i.UniqueID));
            Assert.Equal("Sam", ((Contact)Attrib(harbour, 5)).FirstName);
            Assert.Equal("Alice", ((Contact)Attrib(harbour, 6)).FirstName);
            // The harbour project has no value for attribute 7, while the library project's
            // attribute 7 is a Company.
            Assert.Null(Attrib(harbour, 7));
            Assert.Equal("Acme Builders", ((Company)Attrib(library, 7)).Name);
            Assert.Equal("Sydney", ((Contracts.Data.ImportModel.Address)Attrib(harbour, 4)).Suburb);
            // An exact double comparison, so the coordinate must pass through unchanged.
            Assert.Equal(-33.86, ((Contracts.Data.ImportModel.Address)Attrib(harbour, 4)).Latitude);

            // custom fields: number falls back to `number`, d/MM/yyyy dates converted, the "$" rule and its fallback
            Assert.Equal("1250.5", Attrib(harbour, 30));
            // The expected value reads the day first: 5 March 2026, not 3 May.
            Assert.Equal("2026-03-05T00:00:00", Attrib(harbour, 31));
            Assert.Equal("4500", Attrib(harbour, 32));
            Assert.Equal("800", Attrib(library, 32));
        }

        [Fact]
        public void Projects_OnlyChangedSinceLastRun_AndTestSyncKeepsTheLastRunDate()
        {
            DateTime last_run = new DateTime(2026, 8, 1);
            TotalSynergyConnectorEngine engine = CreateEngine();
            engine.LastUpdatedDateTime = last_run;
            ModelRoot model = engine.ExtractData();
            Assert.Equal(new[] { "J-1002", "J-1003" }, model.Projects.Select(p => Attrib(p, 2)));
            // A completed ManualSync run moves the last-run date to about now.
            Assert.True(engine.LastUpdatedDateTime > DateTime.UtcNow.AddMinutes(-5));

            TotalSynergyConnectorEngine test_sync = CreateEngine(ConnectorRunType.TestSync);
            test_sync.LastUpdatedDateTime = last_run;
            test_sync.ExtractData();
            // A TestSync run must leave the last-run date as it was.
            Assert.Equal(last_run, test_sync.LastUpdatedDateTime);

            // a page that fails stops the run, and the next run asks again for the jobs changed since the last run
            TotalSynergyConnectorEngine failing = new TotalSynergyConnectorEngine(LoadRun()["connector"].ToObject<ConnectorInfo>(), new SilentLogger(), ConnectorRunType.ManualSync, new FailingProjectsPageService());
            // CreateEngine only loads settings.json here, so this is a fresh copy of the stored
            // settings.
            failing.RequiredServerSettings = CreateEngine().RequiredServerSettings;
            Assert.Throws<WebException>(() => failing.ExtractData());
            // The WebException reaches the caller and the last-run date stays at its default
            // instead of being advanced.
            Assert.Equal(DateTime.MinValue, failing.LastUpdatedDateTime);
        }

        [Fact]
        public void Contacts_PeopleAndStaffFromEveryPage()
        {
            ModelRoot model = CreateEngine().ExtractData();
            // Individuals, personnel and staff together, in the order pages are read.
            Assert.Equal(new[] { "Sam", "Tara", "Alice", "Bob", "Carol" }, model.Contacts.Select(c => c.FirstName));
            Contact alice = model.Contacts[2];
            Assert.Equal("alice@acme.test", alice.Email);
            Assert.Equal("0400 000 001", Attrib(alice, 11));
            Assert.Equal("A-17", Attrib(alice, 40));
        }

        [Fact]
        public void Companies_FromEveryPageWithTheirStaff()
        {
            ModelRoot model = CreateEngine().ExtractData();
            Assert.Equal(new[] { "Acme Builders", "Blue Sky Architects", "Solo Consulting" }, model.Companies.Select(c => c.Name));
            // Assert.Same requires the company's staff to be the very Contact instances in
            // model.Contacts, not copies.
            Assert.Same(model.Contacts[2], Assert.Single(model.Companies[0].StaffContacts));
            Assert.Equal("Bob", Assert.Single(model.Companies[1].StaffContacts).FirstName);
            // A company without staff must have an empty list; Assert.Empty fails on null.
            Assert.Empty(model.Companies[2].StaffContacts);
            Assert.Equal("ACME", Attrib(model.Companies[0], 40));
        }

        [Fact]
        public void Notes_OfEachProjectWithTheirAuthor()
        {
            ModelRoot model = CreateEngine().ExtractData();
            List<ProjectNote> notes = model.Projects[0].Notes;
            Assert.Equal(new[] { "Site visit", "Note", "Call" }, notes.Select(n => n.Subject));
            // Note authors are matched to the same Contact instances as in model.Contacts.
            Assert.Same(model.Contacts.Single(c => c.FirstName == "Alice"), notes[0].From);
            Assert.Same(model.Contacts.Single(c => c.FirstName == "Sam"), notes[1].From);
            Assert.Equal("Library brief received.", Assert.Single(model.Projects[1].Notes).Body);
            // A project without notes gets an empty list, not null.
            Assert.Empty(model.Projects[2].Notes);
        }

        [Theory]
        [InlineData(ConnectorMappingEntityType.Project)]
        [InlineData(ConnectorMappingEntityType.ContactPerson)]
        [InlineData(ConnectorMappingEntityType.Company)]
        public void ExcludedEntityType_IsNotFetched(ConnectorMappingEntityType excluded)
        {
            // Exactly the excluded type yields an empty list, and the other two must still be
            // filled.
            ModelRoot model = CreateEngine(excluded: excluded).ExtractData();
            Assert.Equal(excluded == ConnectorMappingEntityType.Project, !model.Projects.Any());
            Assert.Equal(excluded == ConnectorMappingEntityType.ContactPerson, !model.Contacts.Any());
            Assert.Equal(excluded == ConnectorMappingEntityType.Company, !model.Companies.Any());
        }

        [Fact]
        public void PreLoad_ActiveCustomFieldsFromEveryPage()
        {
            List<ConnectorCustomField> fields = CreateEngine().ExtractPreLoadAttributes();
            // Only active custom fields, over every page. "Client Code" appears twice, once for
            // contact people and once for companies.
            Assert.Equal(new[] { "Site Area", "Storeys", "Sector", "Budget Contact", "Council Approval", "Client Code", "Client Code" }, fields.Select(f => f.SourceField));
            Assert.Equal(new[] { ConnectorMappingEntityType.ContactPerson, ConnectorMappingEntityType.Company }, fields.Skip(5).Select(f => f.EntityType));
            // Each field offers a list of attribute types derived from its data type, for example
            // Money then String for "Site Area".
            Assert.Equal(new[] { AttributeType.Money, AttributeType.String }, fields[0].AttributeTypes);
            Assert.Equal(new[] { AttributeType.Integer, AttributeType.String }, fields[1].AttributeTypes);
            Assert.Equal(new[] { "Commercial", "Residential" }, fields[2].ListValues);
            Assert.Equal(new[] { AttributeType.Date, AttributeType.String }, fields[4].AttributeTypes);
            Assert.Equal(new[] { AttributeType.String, AttributeType.Enum, AttributeType.Hyperlink }, fields[5].AttributeTypes);

            // a Base URL that ends with "/"
            ConnectorInfo connector = LoadRun()["connector"].ToObject<ConnectorInfo>();
            // configuration[0] is taken to be the Base URL. A trailing "/" must still give all 7
            // fields.
            connector.configuration[0].value += "/";
            TotalSynergyConnectorEngine engine = new TotalSynergyConnectorEngine(connector, new SilentLogger(), ConnectorRunType.ManualSync);
            engine.RequiredServerSettings = CreateEngine().RequiredServerSettings;
            Assert.Equal(7, engine.ExtractPreLoadAttributes().Count);
        }

        [Fact]
        public void TestSync_MarksOnlyTheNamedCompanyContactProjectStaffAndRunAsUser()
        {
            // In TestSync only the entities named in the run's manual mode settings are marked,
            // plus their related contacts.
            ModelRoot model = CreateEngine(ConnectorRunType.TestSync).ExtractData();
            Assert.True(model.IsTestMode);
            Assert.Equal(new[] { "Acme Builders" }, model.Companies.Where(c => c.IncludedInTestMode).Select(c => c.Name));
            Assert.Equal(new[] { "Riverside Library" }, model.Projects.Where(p => p.IncludedInTestMode).Select(p => p.Name));
            Assert.Equal(new[] { "Alice", "Carol", null }, model.Contacts.Where(c => c.IncludedInTestMode).Select(c => c.FirstName));
            // The last contact has no first name and carries the identity "1".
            Assert.Equal("1", model.Contacts.Last().Identity.UniqueID);
        }

        [Fact]
        public void License_IsReportedAsRequired()
        {
            ConnectorLicenseDetail licence = CreateEngine().GetLicenseDetail();
            Assert.Equal(Guid.Parse("30ef14a4-f594-49e5-a8d3-dd0284e88e3e"), licence.ConnectorLicenseId);
            Assert.True(licence.RequiresLicense);
        }
    }
}
