// Stand-in for the Synergy server's Contracts assembly: the connector settings, mappings and logging types.
using System;
using System.Collections.Generic;

namespace Contracts
{
    public class ConnectorInfo
    {
        public int run_as_user_id { get; set; }
        public List<ConnectorConfigInfo> configuration { get; set; } = new List<ConnectorConfigInfo>();
        public List<ConnectorMappingInfo> mappings { get; set; } = new List<ConnectorMappingInfo>();
        public List<ConnectorCustomFieldDefaultMapping> custom_field_default_mappings { get; set; }
    }

    public class ConnectorConfigInfo
    {
        public string name { get; set; }
        public string value { get; set; }
    }

    public class ConnectorMappingInfo
    {
        public string source_field { get; set; }
        public int? attributeid { get; set; }
    }

    public class ConnectorCustomFieldDefaultMapping
    {
        public ConnectorMappingEntityType entity_type { get; set; }
        public string source_field { get; set; }
    }

    public class ConnectorManualModeSetting
    {
        public string name { get; set; }
        public string value { get; set; }
    }

    public class ConnectorMappingExclusion
    {
        public ConnectorMappingEntityType entity_type { get; set; }
    }

    public enum ConnectorRunType
    {
        ManualSync,
        DebugSync,
        TestSync
    }

    public enum ConnectorMappingEntityType
    {
        Project,
        ContactPerson,
        Company
    }

    public enum AttributeType
    {
        String,
        Enum,
        Hyperlink,
        Money,
        Date,
        Integer
    }

    public class ConnectorCustomField
    {
        public ConnectorCustomField(ConnectorMappingEntityType entity_type, string source_field, string display_name, List<AttributeType> attribute_types, List<string> list_values)
        {
            EntityType = entity_type;
            SourceField = source_field;
            DisplayName = display_name;
            AttributeTypes = attribute_types;
            ListValues = list_values;
        }

        public ConnectorMappingEntityType EntityType { get; }
        public string SourceField { get; }
        public string DisplayName { get; }
        public List<AttributeType> AttributeTypes { get; }
        public List<string> ListValues { get; }
    }

    public class ConnectorLicenseDetail
    {
        public Guid ConnectorLicenseId { get; set; }
        public bool RequiresLicense { get; set; }
    }

    public enum LogLevel
    {
        Debug,
        Info,
        Error
    }

    public interface ILogger
    {
        void LogMessage(string message, LogLevel level);
    }
}
