// Stand-in for the Synergy server's import model: what a connector hands the server to import.
using System;
using System.Collections.Generic;
using System.Linq;
using Contracts.Data.ImportModel;

namespace Contracts.Data
{
    public class ModelRoot
    {
        public List<Project> Projects { get; set; } = new List<Project>();
        public List<Contact> Contacts { get; set; } = new List<Contact>();
        public List<Company> Companies { get; set; } = new List<Company>();
        public bool IsTestMode { get; set; }
    }
}

namespace Contracts.Data.ImportModel
{
    public enum ImportMode
    {
        Full,
        IncrementalUpdate
    }

    public abstract class ImportEntity
    {
        public ImportMode ImportMode { get; set; }
        public bool IncludedInTestMode { get; set; }
        public AttributeList Attributes { get; set; }
        public IIdentity Identity { get; set; }

        public void IdentifyByEntityID(int entity_id)
        {
            AddIdentity(new PropertyIdentity { Property = "EntityID", UniqueID = entity_id.ToString() });
        }

        public void IdentifyByAttribute(Attribute attribute)
        {
            if (attribute != null)
                AddIdentity(new AttributeIdentity { Attribute = attribute });
        }

        public void IdentifyByProperty(string property_name)
        {
            AddIdentity(new PropertyIdentity { Property = property_name, UniqueID = GetType().GetProperty(property_name)?.GetValue(this)?.ToString() });
        }

        private void AddIdentity(IIdentity identity)
        {
            if (Identity == null)
                Identity = identity;
            else if (Identity is MultipleIdentity multiple)
                multiple.Identities.Add(identity);
            else
                Identity = new MultipleIdentity { Identities = new List<IIdentity> { Identity, identity } };
        }
    }

    public class Project : ImportEntity
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public List<ProjectNote> Notes { get; set; }
    }

    public class Contact : ImportEntity
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
    }

    public class Company : ImportEntity
    {
        public string Name { get; set; }
        public List<Contact> StaffContacts { get; set; }
    }

    public class ProjectNote : ImportEntity
    {
        public string Subject { get; set; }
        public string Body { get; set; }
        public DateTime CreatedDate { get; set; }
        public string ExternalID { get; set; }
        public Contact From { get; set; }
    }

    public class Address
    {
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string Suburb { get; set; }
        public string State { get; set; }
        public string PostCode { get; set; }
        public string Country { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
    }

    public class Attribute
    {
        public int AttributeID { get; set; }
        public object Value { get; set; }
    }

    public class AttributeList : List<Attribute>
    {
        public static AttributeList Create(params Attribute[] attributes)
        {
            AttributeList result = new AttributeList();
            result.AddRange(attributes.Where(a => a != null));
            return result;
        }
    }

    public class EnumValue
    {
        public string string_value { get; set; }
    }

    public interface IIdentity
    {
        string UniqueID { get; }
    }

    public class AttributeIdentity : IIdentity
    {
        public Attribute Attribute { get; set; }
        public string UniqueID => Attribute?.Value?.ToString();
    }

    public class PropertyIdentity : IIdentity
    {
        public string Property { get; set; }
        public string UniqueID { get; set; }
    }

    public class MultipleIdentity : IIdentity
    {
        public List<IIdentity> Identities { get; set; } = new List<IIdentity>();
        public string UniqueID => string.Join("|", Identities.Select(i => i.UniqueID));
    }
}
