// Stand-in for the Synergy server's SynergyServerScripting.Connectors.BaseConnectorEngine, which every connector extends.
using System;
using System.Collections.Generic;
using System.Linq;
using Contracts;
using Contracts.Data;
using Contracts.Data.ImportModel;

namespace SynergyServerScripting.Connectors
{
    public abstract class BaseConnectorEngine
    {
        protected readonly ConnectorInfo _connector_instance;
        protected readonly ILogger _logger;
        protected readonly ConnectorRunType _connector_run_type;
        private readonly List<ConnectorManualModeSetting> _manual_mode_settings;
        private readonly List<ConnectorMappingExclusion> _mapping_exclusions;

        protected BaseConnectorEngine(ConnectorInfo connector_instance, ILogger logger, ConnectorRunType connector_run_type, List<ConnectorManualModeSetting> manual_mode_settings, List<ConnectorMappingExclusion> mapping_exclusions)
        {
            _connector_instance = connector_instance;
            _logger = logger;
            _connector_run_type = connector_run_type;
            _manual_mode_settings = manual_mode_settings ?? new List<ConnectorManualModeSetting>();
            _mapping_exclusions = mapping_exclusions ?? new List<ConnectorMappingExclusion>();
        }

        protected abstract int EngineRevision { get; }

        public abstract Dictionary<string, string> RequiredServerSettings { get; set; }

        public abstract ModelRoot MyExtractData();

        protected abstract List<ConnectorCustomField> MyExtractPreLoadAttributes();

        public abstract ConnectorLicenseDetail GetLicenseDetail();

        protected abstract void ApplyTestModeFiltering(ModelRoot data);

        public ModelRoot ExtractData()
        {
            ModelRoot data = MyExtractData();
            ApplyTestModeFiltering(data);
            return data;
        }

        public List<ConnectorCustomField> ExtractPreLoadAttributes()
        {
            return MyExtractPreLoadAttributes();
        }

        protected bool EntityIsExcluded(ConnectorMappingEntityType entity_type)
        {
            return _mapping_exclusions.Any(e => e.entity_type == entity_type);
        }

        protected int? ResolveMappedAttribID(string source_field)
        {
            return _connector_instance.mappings.FirstOrDefault(m => m.source_field == source_field && m.attributeid != null)?.attributeid;
        }

        protected Contracts.Data.ImportModel.Attribute CreateAttrib(string source_field, object value)
        {
            int? attribute_id = ResolveMappedAttribID(source_field);
            return attribute_id == null ? null : new Contracts.Data.ImportModel.Attribute { AttributeID = attribute_id.Value, Value = value };
        }

        protected Contracts.Data.ImportModel.Attribute ResolveMappedAttrib(ImportEntity entity, string source_field)
        {
            int? attribute_id = ResolveMappedAttribID(source_field);
            return entity.Attributes?.FirstOrDefault(a => a.AttributeID == attribute_id);
        }

        protected string GetTestModeSetting(string name)
        {
            return _manual_mode_settings.FirstOrDefault(s => s.name == name)?.value ?? "";
        }

        protected void MarkFilterEntityIncluded<T>(IEnumerable<T> entities, Func<T, bool> filter, List<string> source_fields = null) where T : ImportEntity
        {
            foreach (T entity in entities.Where(filter))
                entity.IncludedInTestMode = true;
        }
    }
}
