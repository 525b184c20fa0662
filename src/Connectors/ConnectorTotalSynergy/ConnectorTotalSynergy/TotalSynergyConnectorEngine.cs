/*
 * Pulls projects, contacts, companies, project notes and custom-field definitions from the Total
 * Synergy REST API and turns them into the shared import model. Every run starts with
 * LoadAccessSettings, which reads the connector configuration and then reuses, acquires or
 * refreshes an OAuth-style access token kept in _server_settings. MyExtractData then runs
 * ImportProjects, ImportContacts, ImportCompanies and ImportNotes in that order, because companies
 * attach the staff lists that contacts build and notes are looked up per project and matched to
 * imported contacts. Each import walks the API's paged results, and all of them add to the single
 * _import_model that the method returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Globalization;
using Contracts;
using Contracts.Data;
using Contracts.Data.ImportModel;
using IO = Contracts.IO;
using SynergyServerScripting.Connectors;
using Newtonsoft.Json;

namespace ConnectorTotalSynergy
{
    /// <summary>
    /// Connector engine for Total Synergy. It keeps its token state and last-run time in the
    /// server-settings dictionary, and all HTTP calls for entity data go through an
    /// ITotalSynergyService that tests can replace.
    /// </summary>
    public class TotalSynergyConnectorEngine : BaseConnectorEngine
    {
        /// <summary>
        /// Receives every project, contact and company built during a run. ImportNotes reads the
        /// projects and contacts back out of it, so it must only be filled by the earlier import
        /// steps.
        /// </summary>
        protected readonly ModelRoot _import_model;
        private readonly ITotalSynergyService _total_synergy_service;
        /// <summary>
        /// Placeholder contact for the run-as user, rebuilt on every LoadAccessSettings call.
        /// ApplyTestModeFiltering adds it to the test data, so LoadAccessSettings must have run
        /// first.
        /// </summary>
        private Contracts.Data.ImportModel.Contact _admin_user = null;
        /// <summary>
        /// Text format used both to parse and to write the stored token and refresh-token expiry
        /// times, always with the invariant culture. A stored value in any other shape makes
        /// ParseExact throw.
        /// </summary>
        private readonly string _date_format = "d/MM/yyyy h:mm:ss tt";
        /// <summary>
        /// Output format for custom fields of DateTime type, giving ISO-like text with a literal
        /// 'T' and no time zone.
        /// </summary>
        private readonly string _attribute_date_format = "yyyy-MM-dd'T'HH:mm:ss";
        /// <summary>
        /// Persisted settings: the request token code, access and refresh tokens, their expiries
        /// and the last successful run time, all keyed by the strings seeded in the constructor.
        /// </summary>
        private Dictionary<string, string> _server_settings = new Dictionary<string, string>();

        public TotalSynergyConnectorEngine(ConnectorInfo connector_instance,
                                         ILogger logger,
                                         ConnectorRunType connector_run_type,
                                         List<ConnectorManualModeSetting> manual_mode_settings = null,
                                         List<ConnectorMappingExclusion> mapping_exclusions = null)
            : base(connector_instance, logger, connector_run_type, manual_mode_settings, mapping_exclusions)
        {
            _import_model = new ModelRoot();
            // Seeding every key with an empty string lets the indexer reads in LoadAccessSettings
            // and LastUpdatedDateTime find their keys. A dictionary assigned through
            // RequiredServerSettings must carry the same keys, or those reads throw
            // KeyNotFoundException.
            _server_settings.Add("TotlSynergyRequestTokenCode", "");
            _server_settings.Add("TotlSynergyAccessToken", "");
            _server_settings.Add("TotlSynergyTokenExpiry", "");
            _server_settings.Add("TotlSynergyRefreshToken", "");
            _server_settings.Add("TotlSynergyRefreshTokenExpiry", "");
            _server_settings.Add("TotlSynergyLastUpdatedDate", "");

            _total_synergy_service = new TotalSynergyService();
        }

        /// <summary>
        /// Chains to the main constructor, which creates a TotalSynergyService, and then replaces
        /// it with the injected service. Manual-mode settings and mapping exclusions are left at
        /// their defaults.
        /// </summary>
        public TotalSynergyConnectorEngine(ConnectorInfo connector_instance,
                                            ILogger logger,
                                            ConnectorRunType connector_run_type,
                                            ITotalSynergyService total_synergy_service)
            : this(connector_instance: connector_instance, logger: logger, connector_run_type: connector_run_type)
        {
            _total_synergy_service = total_synergy_service;
        }

        protected override int EngineRevision
        {
            get { return 9; }
        }

        /// <summary>
        /// The setter swaps the whole dictionary. Token and last-run state are read from and
        /// written back to whichever dictionary is current.
        /// </summary>
        public override Dictionary<string, string> RequiredServerSettings
        {
            get { return _server_settings; }
            set { _server_settings = value; }
        }

        /// <summary>
        /// Stored as text with the general "G" format in the current culture and read back with
        /// culture-sensitive TryParse. DateTime.MinValue means never run, so an empty or unreadable
        /// value turns off the incremental job filter in ImportProjects.
        /// </summary>
        public DateTime LastUpdatedDateTime
        {
            get
            {
                DateTime last_update_datetime = DateTime.MinValue;
                string last_updated_date_str = _server_settings["TotlSynergyLastUpdatedDate"];
                if (!string.IsNullOrWhiteSpace(last_updated_date_str))
                    DateTime.TryParse(last_updated_date_str, out last_update_datetime);
                return last_update_datetime;
            }
            set
            {
                _server_settings["TotlSynergyLastUpdatedDate"] = value.ToString("G");
            }
        }

        /// <summary>
        /// Throws if no token can be obtained, and also when ImportProjects rethrows a page error.
        /// In either case LastUpdatedDateTime is not moved forward.
        /// </summary>
        public override ModelRoot MyExtractData()
        {
            LoadAccessSettings(out string token, out string api_url, out string org_name);

            // Removes one trailing slash so the later "/Organisation/..." concatenations don't
            // produce "//". For example "api/" becomes "api", while a Base URL that is just "/" is
            // left alone.
            if (!string.IsNullOrWhiteSpace(api_url) && api_url.EndsWith("/") && api_url.Length > 1)
                api_url = api_url.Substring(0, api_url.Length - 1);

            // Projects come first because ImportNotes walks _import_model.Projects. Contacts come
            // before companies and notes because companies take their staff from company_staff and
            // notes look up their author among _import_model.Contacts.
            ImportProjects(token, api_url, org_name);
            ImportContacts(token, api_url, org_name, out Dictionary<string, List<Contracts.Data.ImportModel.Contact>> company_staff);
            ImportCompanies(token, api_url, org_name, company_staff);

            ImportNotes(token, api_url, org_name);

            // Update LastUpdatedDate with connector run time after a successful debug/manual run only
            if (_connector_run_type != ConnectorRunType.TestSync)
                LastUpdatedDateTime = DateTime.UtcNow;

            return _import_model;
        }

        /// <summary>
        /// Builds the list of custom fields that users can map, one entry per supported field and
        /// target entity. Unlike the entity imports, it calls HttpWebRequest directly instead of
        /// the service. Any error that escapes the per-field catch is logged and rethrown.
        /// </summary>
        protected override List<ConnectorCustomField> MyExtractPreLoadAttributes()
        {
            try
            {
                LoadAccessSettings(out string token, out string api_url, out string org_name);
                if (!string.IsNullOrWhiteSpace(api_url) && api_url.EndsWith("/") && api_url.Length > 1)
                    api_url = api_url.Substring(0, api_url.Length - 1);
                bool has_next_page = true;
                List<ConnectorCustomField> result = new List<ConnectorCustomField>();
                // The base URL is kept so each later page URL is built from it plus "&page=N"
                // rather than chaining page parameters.
                var url = api_url + "/Organisation/" + org_name + "/CustomFields?ActiveId=1";
                _logger.LogMessage("Extract pre load attributes started", LogLevel.Debug);
                string current_url = url;
                while (has_next_page)
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(current_url);
                    request.Method = "GET";
                    request.Accept = "application/json";
                    // The token goes in an "access-token" header instead of an Authorization
                    // header.
                    request.Headers.Add("access-token", token);
                    WebResponse response = request.GetResponse();
                    CustomFieldDataObject root = null;
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        root = JsonConvert.DeserializeObject<CustomFieldDataObject>(reader.ReadToEnd());
                    }
                    if (root != null && root.items != null)
                    {
                        foreach (var item in root.items)
                        {
                            // Declared outside the try so the catch can name the field that
                            // failed. Only that field is skipped and the rest of the page is still
                            // processed.
                            string display_name = "";
                            try
                            {
                                display_name = item.name;
                                if (!string.IsNullOrWhiteSpace(display_name))
                                {
                                    List<AttributeType> output_attribute_types = new List<AttributeType>();
                                    List<string> listValues = null;
                                    // Chooses which attribute types a mapping may target from the
                                    // field's data type. A Number field with decimalPlaces 0 maps
                                    // to Integer or String and any other Number maps to Money or
                                    // String. Only DropDownList fields carry their option names as
                                    // list values.
                                    switch (item.dataTypeId)
                                    {
                                        case (int)CustomFieldDataTypeId.AlphaNumericText:
                                        case (int)CustomFieldDataTypeId.NumericText:
                                            output_attribute_types.AddRange(new[] { AttributeType.String, AttributeType.Enum, AttributeType.Hyperlink });
                                            break;
                                        case (int)CustomFieldDataTypeId.DropDownList:
                                            output_attribute_types.AddRange(new[] { AttributeType.Enum, AttributeType.String });
                                            listValues = item.customFieldOptions?.Select(x => x.name).ToList();
                                            break;
                                        case (int)CustomFieldDataTypeId.Currency:
                                            output_attribute_types.AddRange(new[] { AttributeType.String, AttributeType.Money });
                                            break;
                                        case (int)CustomFieldDataTypeId.DateTime:
                                            output_attribute_types.AddRange(new[] { AttributeType.Date, AttributeType.String });
                                            break;
                                        case (int)CustomFieldDataTypeId.Number:
                                            if (item.decimalPlaces == 0)
                                                output_attribute_types.AddRange(new[] { AttributeType.Integer, AttributeType.String });
                                            else
                                                output_attribute_types.AddRange(new[] { AttributeType.Money, AttributeType.String });
                                            break;
                                    }
                                    // A data type missing from the switch leaves the list empty,
                                    // so the field is not offered at all.
                                    if (!output_attribute_types.Any())
                                        continue;

                                    // Contact-category fields are offered for both contact people
                                    // and companies, because both come from the Contacts endpoint.
                                    // Parent types not named in the switch are dropped silently,
                                    // just like the unsupported ones.
                                    switch (item.parentTypeId)
                                    {
                                        case (int)CustomFieldCategoryTypeId.Message:
                                        case (int)CustomFieldCategoryTypeId.Invoice:
                                        case (int)CustomFieldCategoryTypeId.Employee:
                                        case (int)CustomFieldCategoryTypeId.Budget:
                                        case (int)CustomFieldCategoryTypeId.Holiday:
                                            break; // not supported for now
                                        case (int)CustomFieldCategoryTypeId.Contact:
                                            result.Add(new ConnectorCustomField(ConnectorMappingEntityType.ContactPerson, display_name, display_name, output_attribute_types, listValues));
                                            result.Add(new ConnectorCustomField(ConnectorMappingEntityType.Company, display_name, display_name, output_attribute_types, listValues));
                                            break;
                                        case (int)CustomFieldCategoryTypeId.Project:
                                            result.Add(new ConnectorCustomField(ConnectorMappingEntityType.Project, display_name, display_name, output_attribute_types, listValues));
                                            break;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger.LogMessage("Error importing Custom Field Attribute (" + display_name + "): " + ex.Message + ". Skipping Attribute", LogLevel.Error);
                            }
                        }

                        // Paging here uses the page counts rather than a hasNext flag. With
                        // currentPage 1 and totalPages 3 the next request is page 2, and the loop
                        // stops once currentPage reaches 3.
                        has_next_page = root.totalPages > root.currentPage;
                        if (has_next_page)
                            current_url = string.Format("{0}&page={1}", url, root.currentPage + 1);
                    }
                    else
                    {
                        has_next_page = false;
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogMessage(string.Format("Error in pre loading custom attributes: {0}", ex), LogLevel.Debug);
                throw;
            }
        }

        #region Import Private Functions

        /// <summary>
        /// Fills the three out values that every API call needs and makes sure the access token is
        /// usable, calling the service only when the token is missing or expired. Any new token
        /// values are written back to _server_settings. It throws when no request token code is
        /// stored, or when both the access token and the refresh token have expired.
        /// </summary>
        public void LoadAccessSettings(out string token, out string api_url, out string org_name)
        {
            api_url = null;
            org_name = null;
            token = null;
            _logger.LogMessage("Load Access settings started", LogLevel.Debug);

            _admin_user = new Contracts.Data.ImportModel.Contact() { ImportMode = ImportMode.IncrementalUpdate };
            _admin_user.IdentifyByEntityID(_connector_instance.run_as_user_id);

            string application_public_key = null;
            string application_private_key = null;
            string token_url = null;
            string token_code = null;
            string token_expiry = null;
            string refresh_token = null;
            string refresh_token_expiry = null;
            string refresh_token_url = null;

            // Names are matched exactly and case-sensitively. Entries with other names are ignored
            // and a null entry is skipped, so a missing setting leaves its local variable null.
            foreach (ConnectorConfigInfo configuration in _connector_instance.configuration)
            {
                if (configuration != null)
                {
                    if (configuration.name.Equals("Token URL"))
                        token_url = configuration.value;
                    if (configuration.name.Equals("Refresh Token URL"))
                        refresh_token_url = configuration.value;
                    else if (configuration.name.Equals("Application Public Key"))
                        application_public_key = configuration.value;
                    else if (configuration.name.Equals("Application Private Key"))
                        application_private_key = configuration.value;
                    else if (configuration.name.Equals("Base URL"))
                        api_url = configuration.value;
                    else if (configuration.name.Equals("Organization Name"))
                        org_name = configuration.value?.ToLower().Replace(" ", string.Empty);
                }
            }

            // The request token code comes from the Authorise step and is required. Without it the
            // stored tokens are cleared, so a later run cannot reuse a token from an earlier
            // authorisation.
            token_code = _server_settings["TotlSynergyRequestTokenCode"];

            if (string.IsNullOrWhiteSpace(token_code))
            {
                _logger.LogMessage("Access Token Code is empty.", LogLevel.Debug);
                ClearTokenSettings();

                throw new Exception("Unable to generate access token. Please login to Total Synergy from oblazo Synergy Administrator before we can continue");
            }

            // Use stored token

            token = _server_settings["TotlSynergyAccessToken"];
            refresh_token = _server_settings["TotlSynergyRefreshToken"];
            token_expiry = _server_settings["TotlSynergyTokenExpiry"];
            refresh_token_expiry = _server_settings["TotlSynergyRefreshTokenExpiry"];
            DateTime token_expiry_datetime = DateTime.MinValue;
            DateTime refresh_token_expiry_datetime = DateTime.MinValue;

            // Blank expiry text is read as DateTime.MinValue, which always counts as expired in
            // the test below.
            if (!string.IsNullOrWhiteSpace(token_expiry))
            {
                token_expiry_datetime = DateTime.ParseExact(token_expiry,
                _date_format,
                CultureInfo.InvariantCulture);
            }
            if (!string.IsNullOrWhiteSpace(refresh_token_expiry))
            {
                refresh_token_expiry_datetime = DateTime.ParseExact(refresh_token_expiry,
                _date_format,
                CultureInfo.InvariantCulture);
            }

            // There are three cases. With no stored token, a new one is requested using the
            // request token code. With an expired access token but a live refresh token, the
            // refresh token is exchanged. When both have expired, the tokens are cleared and the
            // run fails. A present, unexpired token skips all of this and is used as stored.
            if (string.IsNullOrWhiteSpace(token) || token_expiry_datetime <= DateTime.UtcNow)
            {
                if (string.IsNullOrWhiteSpace(token))
                {
                    _logger.LogMessage("Acquiring access token!", LogLevel.Debug);
                    // Also returns the new expiry text and refresh token through the out
                    // parameters. The expiry text must use _date_format, because it is parsed with
                    // ParseExact a few lines below.
                    token = _total_synergy_service.GetToken(application_public_key,
                                                 application_private_key,
                                                 token_url,
                                                 token_code,
                                                 out token_expiry, out refresh_token);

                }
                else if (refresh_token_expiry_datetime > DateTime.UtcNow)
                {
                    _logger.LogMessage("Access token has expired, requesting refresh token!", LogLevel.Debug);
                    token = _total_synergy_service.RefreshToken(application_public_key,
                                     application_private_key,
                                     refresh_token_url,
                                     refresh_token,
                                     out token_expiry, out refresh_token);
                }
                else
                {
                    ClearTokenSettings();
                    throw new Exception("Unable to generate access token as the refresh access token is expired. Please login to Total Synergy using the 'Authorise' button from oblazo Synergy Administrator before we can continue");
                }
                // The refresh-token expiry is derived, not returned: one day before the
                // access-token expiry, then one month later. An access token expiring on the 15th
                // gives a refresh expiry on the 14th of the next month. One expiring on the 1st
                // first drops to the last day of the previous month, then AddMonths moves it
                // forward and clamps it to the length of the following month.
                var time_to_log_out_datetime = DateTime.ParseExact(token_expiry,
                                                                _date_format,
                                                                CultureInfo.InvariantCulture);
                time_to_log_out_datetime = time_to_log_out_datetime.AddDays(-1);
                time_to_log_out_datetime = time_to_log_out_datetime.AddMonths(1);
                refresh_token_expiry = time_to_log_out_datetime.ToString(_date_format, CultureInfo.InvariantCulture);

                // These values are only written back in this branch, so a still-valid token leaves
                // the settings as they were.
                _server_settings["TotlSynergyAccessToken"] = token;
                _server_settings["TotlSynergyRefreshToken"] = refresh_token;
                _server_settings["TotlSynergyTokenExpiry"] = token_expiry;
                _server_settings["TotlSynergyRefreshTokenExpiry"] = refresh_token_expiry;

            }

            _logger.LogMessage("Load Access settings finished", LogLevel.Debug);
        }

        /// <summary>
        /// Leaves the request token code and the last-run date in place, so only the tokens and
        /// their expiries are cleared.
        /// </summary>
        private void ClearTokenSettings()
        {
            _server_settings["TotlSynergyAccessToken"] = string.Empty;
            _server_settings["TotlSynergyRefreshToken"] = string.Empty;
            _server_settings["TotlSynergyTokenExpiry"] = string.Empty;
            _server_settings["TotlSynergyRefreshTokenExpiry"] = string.Empty;
        }

        /// <summary>
        /// Adds one Project per job returned by the paged Projects endpoint, together with its
        /// manager and primary contact when contacts or companies are being imported. Unlike the
        /// other imports, a failed page is rethrown, which stops the whole extraction.
        /// </summary>
        private void ImportProjects(string token, string api_base_url, string org_name)
        {
            if (EntityIsExcluded(ConnectorMappingEntityType.Project))
                return;

            bool has_next_page = true;
            string jobsUrl = api_base_url + "/Organisation/" + org_name + "/Projects?IncludeCustomFields=true&statusTypeId=0";

            ConnectorConfigInfo config_info = _connector_instance.configuration
                .FirstOrDefault(c => c.name == "Only import the jobs created/updated after the last connector run");

            // The incremental filter applies only when the named setting is exactly "1" and a
            // previous run time is stored. The stored UTC run time is then sent as UpdatedDate in
            // the format "yyyy-MM-ddTHH:mm:ss".
            if (!string.IsNullOrWhiteSpace(config_info?.value) && config_info.value == "1" && LastUpdatedDateTime > DateTime.MinValue)
            {
                jobsUrl += "&UpdatedDate=" + LastUpdatedDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
            }

            _logger.LogMessage("Import jobs started", LogLevel.Info);

            // Caches keyed by Total Synergy contact id, so a manager or primary contact shared by
            // many jobs is fetched once per call. The entities held here are not added to
            // _import_model.Contacts or Companies.
            var people_list = new Dictionary<string, Contracts.Data.ImportModel.Contact>();
            var company_list = new Dictionary<string, Contracts.Data.ImportModel.Company>();

            var current_url = jobsUrl;
            while (has_next_page)
            {
                try
                {
                    var json = _total_synergy_service.GetData(current_url, token);
                    var root = JsonConvert.DeserializeObject<DataObject>(json);
                    if (root != null && root.items != null)
                    {
                        foreach (var job in root.items)
                        {
                            var name = job.name;
                            // Only the import Name is cleaned up. The "Total Synergy Project Name"
                            // attribute keeps the raw job name.
                            name = RemoveInvalidWindowsCharacters(name);

                            Contracts.Data.ImportModel.Address address = null;
                            if (job.address != null)
                            {
                                address = new Contracts.Data.ImportModel.Address()
                                {
                                    Address1 = job.address.address1,
                                    Address2 = job.address.address2,
                                    Suburb = job.address.town,
                                    State = job.address.state,
                                    Country = job.address.country,
                                    PostCode = job.address.zipCode,
                                    Latitude = job.address.latitude != 0 ? job.address.latitude : (double?)null,
                                    Longitude = job.address.longitude != 0 ? job.address.longitude : (double?)null
                                };
                            }

                            Contracts.Data.ImportModel.Contact userManager = null;
                            Contracts.Data.ImportModel.Contact userPrimaryContact = null;
                            Contracts.Data.ImportModel.Company companyPrimaryContact = null;

                            if (!EntityIsExcluded(ConnectorMappingEntityType.ContactPerson) || !EntityIsExcluded(ConnectorMappingEntityType.Company))
                            {
                                // An id that is blank or "0" means no manager. On a cache hit,
                                // TryGetValue fills userManager and no request is made.
                                if (!string.IsNullOrWhiteSpace(job.managerId) && job.managerId != "0" && !people_list.TryGetValue(job.managerId, out userManager))
                                {
                                    userManager = CreateProjectContact(token, api_base_url, org_name, job.managerId, out _);
                                    if (userManager != null)
                                        people_list[job.managerId] = userManager;
                                }
                                // The primary contact id can refer to either a person or a
                                // company, so both caches are checked before any request. If it is
                                // not cached, the id is first fetched as a person. When
                                // CreateProjectContact returns null, for example because the
                                // contact is a company, its already-fetched data is passed on so
                                // CreateProjectCompany can avoid a second request. If that data is
                                // null too, CreateProjectCompany fetches it again.
                                if (!string.IsNullOrWhiteSpace(job.primaryContactId) && job.primaryContactId != "0" && !people_list.TryGetValue(job.primaryContactId, out userPrimaryContact) && !company_list.TryGetValue(job.primaryContactId, out companyPrimaryContact))
                                {
                                    userPrimaryContact = CreateProjectContact(token, api_base_url, org_name, job.primaryContactId, out ContactItem contact_data);
                                    if (userPrimaryContact != null)
                                    {
                                        people_list[job.primaryContactId] = userPrimaryContact;
                                    }
                                    else
                                    {
                                        companyPrimaryContact = CreateProjectCompany(token, api_base_url, org_name, job.primaryContactId, contact_data);
                                        if (companyPrimaryContact != null)
                                            company_list[job.primaryContactId] = companyPrimaryContact;
                                    }
                                }
                            }

                            // Left empty when the job has no type or status, so the attribute is
                            // still created but has no string value.
                            EnumValue projectType = new EnumValue();
                            EnumValue projectStatus = new EnumValue();

                            if (!string.IsNullOrWhiteSpace(job.projectType))
                            {
                                projectType.string_value = job.projectType;
                            }
                            if (!string.IsNullOrWhiteSpace(job.status))
                            {
                                projectStatus.string_value = job.status;
                            }


                            var job_item = new Contracts.Data.ImportModel.Project()
                            {
                                Name = name,
                                Description = job.scope,
                                Attributes = AttributeList.Create(
                                    CreateAttrib("Total Synergy Project ID", job.id),
                                    CreateAttrib("Total Synergy Project #", job.projectNumber),
                                    CreateAttrib("Total Synergy Project Name", job.name),
                                    CreateAttrib("Project Status Name", job.statusName),
                                    CreateAttrib("Project Start Date", job.start),
                                    CreateAttrib("Project End Date", job.end),
                                    CreateAttrib("Is the Project active", job.isActive),
                                    CreateAttrib("Is Default", job.isDefault),
                                    CreateAttrib("Is Office Project", job.isOfficeProject),
                                    CreateAttrib("Project Created Date in Total Synergy", job.createdDate),
                                    CreateAttrib("Project Updated Date in Total Synergy", job.updatedDate),
                                    CreateAttrib("Project Address", address),
                                    CreateAttrib("Total Synergy Project Number Prefix", job.prefix),
                                    CreateAttrib("Total Synergy Project Number Suffix", job.suffix),
                                    CreateAttrib("Total Synergy Project Number", job.number),
                                    CreateAttrib("Total Synergy Project Status", projectStatus),
                                    CreateAttrib("Total Synergy Project Type", projectType),
                                    CreateAttrib("Total Synergy Project Manager", userManager),
                                    CreateAttrib("Total Synergy Project Primary Contact", userPrimaryContact),
                                    CreateAttrib("Total Synergy Project Primary Contact Company", companyPrimaryContact))
                            };
                            // Identities are added in this order: the mapped project id attribute,
                            // the project number attribute, then the Name property. ImportNotes
                            // relies on the first attribute identity to get the project id used in
                            // the Notes query.
                            job_item.IdentifyByAttribute(ResolveMappedAttrib(job_item, "Total Synergy Project ID"));
                            job_item.IdentifyByAttribute(ResolveMappedAttrib(job_item, "Total Synergy Project #"));
                            job_item.IdentifyByProperty("Name");

                            // Custom field values are added only when a Project custom-field
                            // mapping is active, as decided by CustomFieldsAreMapped. Values that
                            // CreateAttributeForCustomField turns into null are skipped.
                            if (CustomFieldsAreMapped(ConnectorMappingEntityType.Project))
                            {
                                foreach (var i in job.customFields)
                                {
                                    Contracts.Data.ImportModel.Attribute custom_field_attrib = CreateAttributeForCustomField(i);
                                    if (custom_field_attrib != null)
                                        job_item.Attributes.Add(custom_field_attrib);
                                }
                            }

                            _logger.LogMessage("Added job " + job.id + " - " + job_item.Name + " to the import list", LogLevel.Debug);
                            _import_model.Projects.Add(job_item);
                        }

                        // pagination
                        has_next_page = root.hasNext;
                        if (has_next_page)
                        {
                            _logger.LogMessage("There are more jobs to get.", LogLevel.Debug);
                            // The next page URL is built from jobsUrl, so the UpdatedDate filter
                            // is kept on every page.
                            current_url = string.Format("{0}&page={1}", jobsUrl, root.currentPage + 1);
                        }
                    }
                    else
                    {
                        has_next_page = false;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogMessage(string.Format("Error in importing jobs: {0}", ex), LogLevel.Error);
                    if (!string.IsNullOrWhiteSpace(current_url))
                        _logger.LogMessage($"Url when error happened: {current_url}", LogLevel.Error);
                    has_next_page = false;
                    throw;
                }
            }

            _logger.LogMessage("Import jobs finished", LogLevel.Info);
        }

        /// <summary>
        /// Fetches one contact by id and builds it as a person in IncrementalUpdate mode. It
        /// returns null when the response is empty, when the contact is a company, or when anything
        /// throws. contact_data holds the parsed response whenever parsing succeeded, so the caller
        /// can reuse it.
        /// </summary>
        private Contracts.Data.ImportModel.Contact CreateProjectContact(string token, string api_base_url, string org_name, string contact_id, out ContactItem contact_data)
        {
            var url = api_base_url + "/Organisation/" + org_name + "/Contacts/GetContact?ContactId=" + contact_id;
            contact_data = null;
            try
            {
                var json = _total_synergy_service?.GetData(url, token);
                if (string.IsNullOrWhiteSpace(json))
                    return null;
                contact_data = JsonConvert.DeserializeObject<ContactItem>(json);
                Contracts.Data.ImportModel.Contact contact = CreateContact(contact_data);
                if (contact != null)
                    contact.ImportMode = ImportMode.IncrementalUpdate;
                return contact;
            }
            catch (Exception ex)
            {
                if (_logger != null)
                {
                    _logger.LogMessage(string.Format("Error in importing project manager or primary contact: {0}", ex), LogLevel.Error);
                    if (!string.IsNullOrWhiteSpace(url))
                        _logger.LogMessage($"Url when error happened: {url}", LogLevel.Error);
                }
                return null;
            }
        }

        /// <summary>
        /// Builds a company from contact data that was already fetched, or fetches it when none is
        /// given. It passes no staff map, so StaffContacts stays an empty list. It returns null on
        /// an empty response, on errors, or when the contact's type is a non-blank value other than
        /// "Company".
        /// </summary>
        private Contracts.Data.ImportModel.Company CreateProjectCompany(string token, string api_base_url, string org_name, string contact_id, ContactItem contact_data = null)
        {
            var url = api_base_url + "/Organisation/" + org_name + "/Contacts/GetContact?ContactId=" + contact_id;
            try
            { 
                ContactItem company_contact_data = contact_data;
                if (contact_data == null) {
                    var json = _total_synergy_service?.GetData(url, token);
                    if (string.IsNullOrWhiteSpace(json))
                        return null;
                    company_contact_data = JsonConvert.DeserializeObject<ContactItem>(json);
                }
                Contracts.Data.ImportModel.Company company = CreateCompany(company_contact_data, null);
                if (company != null)
                    company.ImportMode = ImportMode.IncrementalUpdate;
                return company;
            }
            catch (Exception ex)
            {
                if (_logger != null)
                {
                    _logger.LogMessage(string.Format("Error in importing project primary contact company: {0}", ex), LogLevel.Error);
                    if (!string.IsNullOrWhiteSpace(url))
                        _logger.LogMessage($"Url when error happened: {url}", LogLevel.Error);
                }

                return null;
            }
        }

        /// <summary>
        /// Fetches the notes for each imported project, one paged request chain per project, and
        /// sets project.Notes to whatever was gathered. Errors are caught at three levels, per
        /// page, per project and overall, so a failure only ends that page chain or that project
        /// and never the run.
        /// </summary>
        private void ImportNotes(string token, string api_base_url, string org_name)
        {
            try
            {
                _logger.LogMessage("Import notes started", LogLevel.Info);
                foreach (var project in _import_model.Projects)
                {
                    try
                    {
                        // The project id used in the Notes query is the UniqueID of the project's
                        // first attribute identity. Projects without a multiple identity, or
                        // without such an id, are skipped and keep their existing Notes.
                        if (project.Identity is MultipleIdentity)
                        {
                            IIdentity identity = ((MultipleIdentity)project.Identity).Identities.FirstOrDefault(x => x is AttributeIdentity);
                            var project_id = identity?.UniqueID;
                            if (!string.IsNullOrEmpty(project_id))
                            {
                                var url = api_base_url + "/Organisation/" + org_name + "/Notes?ProjectId=" + project_id;
                                bool has_next_page = true;
                                List<Contracts.Data.ImportModel.ProjectNote> notes_list = new List<Contracts.Data.ImportModel.ProjectNote>();
                                var current_url = url;
                                while (has_next_page)
                                {
                                    try
                                    {
                                        // Cleared before each request, so only a successful page
                                        // with hasNext set asks for another page. An empty or null
                                        // response ends the chain.
                                        has_next_page = false;
                                        var json = _total_synergy_service.GetData(current_url, token);
                                        NoteDataObject root = JsonConvert.DeserializeObject<NoteDataObject>(json);
                                        if (root != null && root.items != null)
                                        {
                                            foreach (var item in root.items)
                                            {
                                                ProjectNote note = new ProjectNote()
                                                {
                                                    Body = item.text ?? string.Empty,
                                                    CreatedDate = item.date ?? DateTime.MinValue,
                                                    ExternalID = item.id,
                                                    Subject = (string.IsNullOrWhiteSpace(item.subject)) ? "Note" : item.subject
                                                };
                                                if (_import_model.Contacts != null)
                                                {
                                                    // Finds the author by comparing each imported
                                                    // contact's first attribute identity with the note's
                                                    // contactId, scanning all contacts for every note.
                                                    // Only contacts added by ImportContacts are
                                                    // searched. When nothing matches, From is left null.
                                                    note.From = _import_model.Contacts.FirstOrDefault(x =>
                                                    {
                                                        if (x.Identity is MultipleIdentity)
                                                        {
                                                            IIdentity ident = ((MultipleIdentity)x.Identity).Identities.FirstOrDefault(y => y is AttributeIdentity);
                                                            var ex_id = ident?.UniqueID;
                                                            return (!string.IsNullOrWhiteSpace(ex_id)) && (ex_id.Equals(item.contactId));
                                                        }
                                                        return false;
                                                    });
                                                }
                                                note.IdentifyByProperty("ExternalID");
                                                notes_list.Add(note);
                                            }

                                            // pagination
                                            if (root.hasNext)
                                            {
                                                current_url = string.Format("{0}/Organisation/{1}/Notes?ProjectId={2}&page={3}", api_base_url, org_name, project_id, root.currentPage + 1);
                                                has_next_page = true;
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        _logger.LogMessage(string.Format("Error in importing notes: {0}", ex), LogLevel.Error);
                                        if (!string.IsNullOrWhiteSpace(current_url))
                                            _logger.LogMessage($"Url when error happened: {current_url}", LogLevel.Error);
                                        has_next_page = false;
                                    }
                                }

                                // Assigned even after a page error, so the project keeps the notes
                                // from pages read before the failure, and an empty list replaces
                                // any earlier notes.
                                project.Notes = notes_list;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogMessage(string.Format("Error in importing notes: {0}", ex), LogLevel.Error);
                        if (project != null && !string.IsNullOrWhiteSpace(project.Name))
                            _logger.LogMessage("Name of the project when error happened: " + project.Name, LogLevel.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogMessage(string.Format("Error in importing notes: {0}", ex), LogLevel.Error);
            }
            _logger.LogMessage("Import notes finished", LogLevel.Debug);
        }

        /// <summary>
        /// Imports people, meaning personnel, individuals and staff, and groups them by parent
        /// company for ImportCompanies. company_staff is created before the exclusion check, so the
        /// caller always gets a non-null map, which is empty when contacts are excluded.
        /// </summary>
        private void ImportContacts(string token, string api_base_url, string org_name, out Dictionary<string, List<Contracts.Data.ImportModel.Contact>> company_staff)
        {
            company_staff = new Dictionary<string, List<Contracts.Data.ImportModel.Contact>>();
            if (EntityIsExcluded(ConnectorMappingEntityType.ContactPerson))
                return;
            try
            {
                var url = api_base_url + "/Organisation/" + org_name + "/Contacts?ShowCompany=false&ShowPersonnel=true&ShowIndividual=true&InvoiceContactsOnly=false&ShowStaff=true&IncludeCustomFields=true";
                _logger.LogMessage("Import contacts started", LogLevel.Info);
                bool has_next_page = true;
                while (has_next_page)
                {
                    try
                    {
                        _logger.LogMessage("Getting contact list started", LogLevel.Debug);
                        has_next_page = false;
                        var json = _total_synergy_service.GetData(url, token);
                        ContactDataObject root = JsonConvert.DeserializeObject<ContactDataObject>(json);
                        if (root?.items != null)
                        {
                            foreach (var item in root.items)
                            {
                                Contracts.Data.ImportModel.Contact contact = CreateContact(item);
                                if (contact != null)
                                {
                                    // A parent id that is blank or "0" means the contact has no
                                    // company. Otherwise the contact is added to that company's
                                    // list: two contacts with parent "42" give company_staff["42"]
                                    // a list of two. The same contact objects are also added to
                                    // _import_model.Contacts.
                                    if (!string.IsNullOrWhiteSpace(item.parentContactID) && !item.parentContactID.Equals("0"))
                                    {
                                        if (company_staff.TryGetValue(item.parentContactID, out List<Contracts.Data.ImportModel.Contact> staff_list))
                                            staff_list.Add(contact);
                                        else
                                        {
                                            staff_list = new List<Contracts.Data.ImportModel.Contact>();
                                            staff_list.Add(contact);
                                            company_staff.Add(item.parentContactID, staff_list);
                                        }
                                    }
                                    _import_model.Contacts.Add(contact);
                                    _logger.LogMessage("Contact " + contact.FirstName + " " + contact.LastName + " added to import", LogLevel.Debug);
                                }
                            }

                            // pagination
                            if (root.hasNext)
                            {
                                // The next page keeps the same filters as the first request; only
                                // the position of the page parameter differs.
                                url = string.Format("{0}/Organisation/{1}/Contacts?page={2}&ShowCompany=false&ShowPersonnel=true&ShowIndividual=true&InvoiceContactsOnly=false&ShowStaff=true&IncludeCustomFields=true", api_base_url, org_name, root.currentPage + 1);
                                has_next_page = true;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogMessage(string.Format("Error in importing contacts: {0}", ex), LogLevel.Error);
                        if (!string.IsNullOrWhiteSpace(url))
                            _logger.LogMessage($"Url when error happened: {url}", LogLevel.Error);
                        // A failed page ends paging, but contacts from earlier pages stay in the
                        // model and the run goes on to companies.
                        has_next_page = false;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogMessage(string.Format("Error in importing contacts: {0}", ex), LogLevel.Error);
            }
            _logger.LogMessage("Import contacts finished", LogLevel.Info);
        }

        /// <summary>
        /// Returns null for a null item or one whose type is "Company". A blank type is treated as
        /// a person. Email falls back to "", so the Email identity added below never gets a null
        /// value.
        /// </summary>
        private Contracts.Data.ImportModel.Contact CreateContact(ContactItem item)
        {
            if (item == null || (!string.IsNullOrWhiteSpace(item.typeDisplay) && item.typeDisplay.Equals("Company")))
                return null;

            EnumValue statusEnum = new EnumValue();

            if (!string.IsNullOrWhiteSpace(item.contactStatus))
            {
                statusEnum.string_value = item.contactStatus;
            }

            Contracts.Data.ImportModel.Contact result = new Contracts.Data.ImportModel.Contact()
            {
                FirstName = item.firstName,
                LastName = item.lastName,
                Email = item.email ?? "",
                Attributes = AttributeList.Create(
                   CreateAttrib("Contact Total Synergy ID", item.id),
                   CreateAttrib("Contact Is Staff", item.isStaff),
                   CreateAttrib("Contact Staff Type Name", item.staffTypeName),
                   CreateAttrib("Contact Role", item.rolesDisplay),
                   CreateAttrib("Contact Job Title", item.jobTitle),
                   CreateAttrib("Contact Home Address", GetImportModelAddress(item.addressHome)),
                   CreateAttrib("Contact Work Address", GetImportModelAddress(item.addressWork)),
                   CreateAttrib("Contact Other Addess", GetImportModelAddress(item.addressOther)),
                   CreateAttrib("Contact Postal Address", GetImportModelAddress(item.addressPostal)),
                   CreateAttrib("Contact Web Site", item.website),
                   CreateAttrib("Contact Type", item.typeDisplay),
                   CreateAttrib("Contact Profile Image URL", item.profileImageURL),
                   CreateAttrib("Contact Mobile", item.phones?.mobile),
                   CreateAttrib("Contact Phone", item.phones?.phone),
                   CreateAttrib("Contact Work Phone", item.phones?.phone2),
                   CreateAttrib("Contact Other Phone", item.phones?.phone3),
                   CreateAttrib("Contact Twitter", item.phones?.twitter),
                   CreateAttrib("Contact LinkedIn", item.phones?.linkedin),
                   CreateAttrib("Contact Skype", item.phones?.skypeName),
                   CreateAttrib("Contact Salutation", item.salutation),
                   CreateAttrib("Contact Email2", item.email2),
                   CreateAttrib("Contact Email3", item.email3),
                   CreateAttrib("Contact Email4", item.email4),
                   CreateAttrib("Contact Unique ID (Modifiable)", item.isStaff ? item.staffCardId : item.cardId),
                   CreateAttrib("Contact Status", statusEnum))
            };

            // Matched first by the mapped Total Synergy id attribute and then by Email.
            result.IdentifyByAttribute(ResolveMappedAttrib(result, "Contact Total Synergy ID"));
            result.IdentifyByProperty("Email");

            if (item.customFields != null && CustomFieldsAreMapped(ConnectorMappingEntityType.ContactPerson))
            {
                foreach (var i in item.customFields)
                {
                    Contracts.Data.ImportModel.Attribute custom_field_attrib = CreateAttributeForCustomField(i);
                    if (custom_field_attrib != null)
                        result.Attributes.Add(custom_field_attrib);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns null for a null item or one whose type is a non-blank value other than
        /// "Company". Because &amp;&amp; binds tighter than ||, a blank type is accepted. The home
        /// address becomes the street address and the work address the billing address.
        /// </summary>
        private Contracts.Data.ImportModel.Company CreateCompany(ContactItem item, Dictionary<string, List<Contracts.Data.ImportModel.Contact>> company_staff)
        {
            if (item == null || !string.IsNullOrWhiteSpace(item.typeDisplay) && !item.typeDisplay.Equals("Company"))
                return null;

            EnumValue statusEnum = new EnumValue();

            if (!string.IsNullOrWhiteSpace(item.contactStatus))
            {
                statusEnum.string_value = item.contactStatus;
            }

            Contracts.Data.ImportModel.Company result = new Contracts.Data.ImportModel.Company()
            {
                Name = item.name,
                Attributes = AttributeList.Create(
                    CreateAttrib("Total Synergy Company ID", item.id),
                    CreateAttrib("Company Role", item.rolesDisplay),
                    CreateAttrib("Company Email Domain", item.emailDomain),
                    CreateAttrib("Company Street Address", GetImportModelAddress(item.addressHome)),
                    CreateAttrib("Company Billing Address", GetImportModelAddress(item.addressWork)),
                    CreateAttrib("Company Other Addess", GetImportModelAddress(item.addressOther)),
                    CreateAttrib("Company Postal Address", GetImportModelAddress(item.addressPostal)),
                    CreateAttrib("Company Website", item.website),
                    CreateAttrib("Company Profile Image URL", item.profileImageURL),
                    CreateAttrib("Company Mobile", item.phones?.mobile),
                    CreateAttrib("Company Phone", item.phones?.phone),
                    CreateAttrib("Company Work Phone", item.phones?.phone2),
                    CreateAttrib("Company Other Phone", item.phones?.phone3),
                    CreateAttrib("Company Twitter", item.phones?.twitter),
                    CreateAttrib("Company LinkedIn", item.phones?.linkedin),
                    CreateAttrib("Company Skype", item.phones?.skypeName),
                    CreateAttrib("Company ABN", item.abn),
                    CreateAttrib("Company ACN", item.acn),
                    CreateAttrib("Company Email2", item.email2),
                    CreateAttrib("Company Email3", item.email3),
                    CreateAttrib("Company Email4", item.email4),
                    CreateAttrib("Contact Status", statusEnum)),
                StaffContacts = new List<Contracts.Data.ImportModel.Contact>()
            };
            // Matched first by the mapped Total Synergy company id attribute and then by Name.
            result.IdentifyByAttribute(ResolveMappedAttrib(result, "Total Synergy Company ID"));
            result.IdentifyByProperty("Name");


            if (item.customFields != null && CustomFieldsAreMapped(ConnectorMappingEntityType.Company))
            {
                foreach (var i in item.customFields)
                {
                    Contracts.Data.ImportModel.Attribute custom_field_attrib = CreateAttributeForCustomField(i);
                    if (custom_field_attrib != null)
                        result.Attributes?.Add(custom_field_attrib);
                }
            }

            // Attaches the list that ImportContacts built under this company's id. The list is
            // shared, not copied, so the same contact objects appear both here and in
            // _import_model.Contacts.
            if (company_staff != null && item.id != null && company_staff.TryGetValue(item.id, out List<Contracts.Data.ImportModel.Contact> staff_list))
            {
                result.StaffContacts = staff_list;
            }

            return result;
        }

        /// <summary>
        /// Turns one custom field value into an attribute named after the field, or into null when
        /// there is no value. A null value gives no attribute, while an empty string still gives
        /// one. Data types not handled below pass item.value through unchanged.
        /// </summary>
        private Contracts.Data.ImportModel.Attribute CreateAttributeForCustomField(CustomFieldItem item)
        {

            if (item == null)
                return null;
            string custom_field_name = item.name;
            string attrib_value = item.value;

            switch (item.dataTypeId)
            {
                case (int)CustomFieldDataTypeId.Currency:
                    if (!string.IsNullOrWhiteSpace(attrib_value))
                    {
                        // Drops everything up to and including the first "$", so "AUD$1,200.50"
                        // becomes "1,200.50". A value that ends in "$" is kept whole. A blank
                        // value falls back to item.number.
                        int index = attrib_value.IndexOf("$", 0, StringComparison.Ordinal);
                        if (index >= 0 && attrib_value.Length > index + 1)
                        {
                            attrib_value = attrib_value.Substring(index + 1);
                        }
                    }
                    else
                    {
                        attrib_value = item.number;
                    }
                    break;

                case (int)CustomFieldDataTypeId.DateTime:
                    // A value in day/month/year form, with a one- or two-digit day, becomes
                    // "yyyy-MM-ddT00:00:00". Text that doesn't match is kept as it is.
                    if (DateTime.TryParseExact(item.value,
                                "d/MM/yyyy",
                                new DateTimeFormatInfo(),
                                DateTimeStyles.None,
                                out DateTime date_time))
                    {
                        attrib_value = date_time.ToString(_attribute_date_format, CultureInfo.InvariantCulture);
                    }
                    break;

                case (int)CustomFieldDataTypeId.Number:
                    if (string.IsNullOrWhiteSpace(attrib_value))
                    {
                        attrib_value = item.number;
                    }
                    break;
            }

            if (attrib_value == null)
            {
                return null;
            }

            return CreateAttrib(custom_field_name, attrib_value);
        }

        /// <summary>
        /// Maps an API address to the import model. Coordinates are copied unchanged, including
        /// zero, unlike the project address built in ImportProjects.
        /// </summary>
        private Contracts.Data.ImportModel.Address GetImportModelAddress(Address address)
        {
            if (address == null)
                return null;
            return new Contracts.Data.ImportModel.Address()
            {
                Address1 = address.address1,
                Address2 = address.address2,
                Suburb = address.town,
                State = address.state,
                PostCode = address.zipCode,
                Country = address.country,
                Latitude = address.latitude,
                Longitude = address.longitude
            };
        }

        /// <summary>
        /// Imports company contacts and attaches the staff gathered by ImportContacts, so it must
        /// run after ImportContacts. A failed page ends paging but keeps the companies already
        /// added.
        /// </summary>
        private void ImportCompanies(string token, string api_base_url, string org_name, Dictionary<string, List<Contracts.Data.ImportModel.Contact>> company_staff)
        {
            if (EntityIsExcluded(ConnectorMappingEntityType.Company))
                return;
            _logger.LogMessage("Import companies started", LogLevel.Info);
            try
            {
                // This query does not ask for custom fields, so company custom fields are only set
                // when the response includes them anyway.
                var url = api_base_url + "/Organisation/" + org_name + "/Contacts?ShowCompany=true&ShowPersonnel=false&ShowIndividual=false&InvoiceContactsOnly=false&ShowStaff=false";
                bool has_next_page = true;
                while (has_next_page)
                {
                    try
                    {
                        has_next_page = false;
                        var json = _total_synergy_service.GetData(url, token);
                        ContactDataObject root = JsonConvert.DeserializeObject<ContactDataObject>(json);
                        if (root != null && root.items != null)
                        {
                            foreach (var item in root.items)
                            {
                                Contracts.Data.ImportModel.Company company = CreateCompany(item, company_staff);
                                if (company != null)
                                {
                                    _import_model.Companies.Add(company);
                                    _logger.LogMessage("Company " + item.name + " added to import", LogLevel.Debug);
                                }
                            }

                            // pagination
                            if (root.hasNext)
                            {
                                url = string.Format("{0}/Organisation/{1}/Contacts?page={2}&ShowCompany=true&ShowPersonnel=false&ShowIndividual=false&InvoiceContactsOnly=false&ShowStaff=false", api_base_url, org_name, root.currentPage + 1);
                                has_next_page = true;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogMessage(string.Format("Error in importing contacts: {0}", ex), LogLevel.Error);
                        if (!string.IsNullOrWhiteSpace(url))
                            _logger.LogMessage("Url when error happened: " + url, LogLevel.Error);
                        has_next_page = false;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogMessage(string.Format("Error in importing companies: {0}", ex), LogLevel.Error);
            }
            _logger.LogMessage("Importing companies finished", LogLevel.Info);
        }

        /// <summary>
        /// Replaces every character in the union of IO.Path.GetInvalidPathChars and
        /// GetInvalidFileNameChars with a space. The string keeps its length, and characters in
        /// both sets are handled once.
        /// </summary>
        private string RemoveInvalidWindowsCharacters(string project_name)
        {
            foreach (char c in IO.Path.GetInvalidPathChars().Union(IO.Path.GetInvalidFileNameChars()))
            {
                project_name = project_name.Replace(c, ' ');
            }

            return project_name;
        }

        #endregion

        /// <summary>
        /// The licence id is a fixed value for this connector, and running it always requires a
        /// licence.
        /// </summary>
        public override ConnectorLicenseDetail GetLicenseDetail()
        {
            return new ConnectorLicenseDetail()
            {
                ConnectorLicenseId = Guid.Parse("30ef14a4-f594-49e5-a8d3-dd0284e88e3e"),
                RequiresLicense = true
            };
        }

        #region Test Mode

        /// <summary>
        /// Only in test-sync runs, marks the one company, contact and project named in the
        /// test-mode settings as included. Comparisons are trimmed and case-insensitive. The
        /// project is picked by the attribute mapped for "Total Synergy Project #" matched against
        /// the "Job Number" setting.
        /// </summary>
        protected override void ApplyTestModeFiltering(ModelRoot data)
        {
            if (_connector_run_type == ConnectorRunType.TestSync)
            {
                data.IsTestMode = true;
                var company_name_filter = GetTestModeSetting("Client Name").Trim();
                var contact_email_filter = GetTestModeSetting("Staff Email").Trim();
                var unique_project_attribute_id = ResolveMappedAttribID("Total Synergy Project #");
                var project_id_filter = GetTestModeSetting("Job Number").Trim();
                MarkFilterEntityIncluded(data.Companies, c => c.Name.Trim().Equals(company_name_filter, StringComparison.InvariantCultureIgnoreCase) && !string.IsNullOrWhiteSpace(c.Name));

                MarkFilterEntityIncluded(
                    data.Contacts, c => c.Email != null && c.Email.Trim().Equals(contact_email_filter, StringComparison.InvariantCultureIgnoreCase) && !string.IsNullOrWhiteSpace(c.Email));

                MarkFilterEntityIncluded(
                            data.Projects,
                            p => p.Attributes.First(a => a.AttributeID == unique_project_attribute_id).Value.ToString().Trim().Equals(project_id_filter, StringComparison.InvariantCultureIgnoreCase) && !string.IsNullOrWhiteSpace(p.Name),
                            new List<string> { "Total Synergy Project #", "Project Status Name" });

                // Includes every staff contact of an included company, so choosing a client in
                // test mode also brings in its people.
                foreach (var c in data.Companies
                    .SelectMany(company => company.StaffContacts, (company, contact) => new {company, contact})
                    .Where(c => c.company.IncludedInTestMode))
                {
                    c.contact.IncludedInTestMode = true;
                }

                // The run-as user is always added to the test data. _admin_user is set by
                // LoadAccessSettings, so that method must have run first.
                data.Contacts.Add(_admin_user);
                _admin_user.IncludedInTestMode = true;
            }
        }

        /// <summary>
        /// Returns true only when there are default custom-field mappings for the given entity
        /// type, or any at all when the type is null, and some connector mapping with a non-null
        /// attributeid shares a source_field with a default mapping. The second test pairs every
        /// connector mapping with every default mapping, whatever its entity type.
        /// </summary>
        private bool CustomFieldsAreMapped(ConnectorMappingEntityType? entity_type)
        {
            if (_connector_instance.custom_field_default_mappings != null)
            {
                var mappings = entity_type.HasValue ?
                _connector_instance.custom_field_default_mappings.Where(m => m.entity_type == entity_type) :
                _connector_instance.custom_field_default_mappings;
                if (mappings.Any())
                {
                    if (_connector_instance.mappings.SelectMany(m => _connector_instance.custom_field_default_mappings, (m, f) => new { m, f })
                        .Where(c => c.m.source_field == c.f.source_field && c.m.attributeid != null).Select(c => c.f).Any())
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        #endregion

    }
}
