/*
 * Holds the JSON shapes exchanged with the Total Synergy web API, read and written with
 * Newtonsoft.Json. They are paged envelopes around projects, contacts, notes and custom fields,
 * the items in them with nested addresses, phones and custom field values, and the token request
 * and response of the auth endpoints. Property names keep the API's camel case, so they match the
 * JSON keys without attributes. The exceptions are a project's start and end dates, mapped from
 * startDate and endDate. Three envelopes signal a further page with hasNext, while the custom
 * field envelope reports totalPages instead.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ConnectorTotalSynergy
{
    /// <summary>
    /// CustomFieldItem.dataTypeId is a plain int, so these numbers matter only as the values it is
    /// compared with, and an id outside 1 to 6 still deserializes without error.
    /// </summary>
    public enum CustomFieldDataTypeId
    {
        NumericText = 1,
        AlphaNumericText = 2,
        Number = 3,
        DateTime = 4,
        DropDownList = 5,
        Currency = 6
    }

    public enum CustomFieldCategoryTypeId
    {
        Project = 1,
        Contact = 2,
        Message = 3,
        Invoice = 4,
        Employee = 5,
        Budget = 6,
        Holiday = 7
    }

    public class PagedDataObject<T>
    {
        public List<T> items { get; set; }
        public int currentPage { get; set; }
        public bool hasNext { get; set; }
    }

    public class DataObject : PagedDataObject<ProjectItem>
    {
    }

    public class ContactDataObject : PagedDataObject<ContactItem>
    {
    }

    public class NoteDataObject : PagedDataObject<NoteItem>
    {
    }

    /// <summary>
    /// Has no hasNext, so whether more pages follow must be judged from currentPage against
    /// totalPages. For example, currentPage 2 of totalPages 2 is the last page.
    /// </summary>
    public class CustomFieldDataObject
    {
        public List<CustomFieldItem> items { get; set; }
        public int currentPage { get; set; }
        public int totalPages { get; set; }
    }

    public class ProjectItem
    {
        public string id { get; set; }
        public string name { get; set; }
        public string scope { get; set; }
        public string projectNumber { get; set; }
        public string prefix { get; set; }
        public string suffix { get; set; }
        public string number { get; set; }
        public string status { get; set; }
        public string statusName { get; set; }
        public string projectType { get; set; }
        /// <summary>
        /// The attribute maps the JSON key startDate onto start. Being nullable, a missing or null
        /// date gives null instead of failing deserialization.
        /// </summary>
        [JsonProperty("startDate")]
        public DateTime? start { get; set; }
        [JsonProperty("endDate")]
        public DateTime? end { get; set; }
        public bool isActive { get; set; }
        public bool isDefault { get; set; }
        public bool isOfficeProject { get; set; }
        public DateTime? createdDate { get; set; }
        public DateTime? updatedDate { get; set; }
        public Address address { get; set; }
        public string managerId { get; set; }
        public string primaryContactId { get; set; }
        public List<CustomFieldItem> customFields { get; set; }
    }

    public class ContactItem
    {
        public string id { get; set; }
        public string parentContactID { get; set; }
        public string typeDisplay { get; set; }
        public string name { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        public string salutation { get; set; }
        public string email { get; set; }
        public string email2 { get; set; }
        public string email3 { get; set; }
        public string email4 { get; set; }
        public string emailDomain { get; set; }
        public bool isStaff { get; set; }
        public string staffTypeName { get; set; }
        public string staffCardId { get; set; }
        public string cardId { get; set; }
        public string rolesDisplay { get; set; }
        public string jobTitle { get; set; }
        public string contactStatus { get; set; }
        public string website { get; set; }
        public string profileImageURL { get; set; }
        public string abn { get; set; }
        public string acn { get; set; }
        public Address addressHome { get; set; }
        public Address addressWork { get; set; }
        public Address addressOther { get; set; }
        public Address addressPostal { get; set; }
        public ContactPhones phones { get; set; }
        public List<CustomFieldItem> customFields { get; set; }
    }

    public class ContactPhones
    {
        public string mobile { get; set; }
        public string phone { get; set; }
        public string phone2 { get; set; }
        public string phone3 { get; set; }
        public string twitter { get; set; }
        public string linkedin { get; set; }
        public string skypeName { get; set; }
    }

    public class NoteItem
    {
        public string id { get; set; }
        public string contactId { get; set; }
        public string subject { get; set; }
        public string text { get; set; }
        public DateTime? date { get; set; }
    }

    public class CustomFieldItem
    {
        public string name { get; set; }
        /// <summary>
        /// Both ids are plain ints, not the enums above, so the JSON number is taken as is.
        /// </summary>
        public int dataTypeId { get; set; }
        public int parentTypeId { get; set; }
        public int decimalPlaces { get; set; }
        /// <summary>
        /// value and number are kept as text whatever dataTypeId says, so a date, number or
        /// currency arrives unparsed and has to be converted by whoever reads it.
        /// </summary>
        public string value { get; set; }
        public string number { get; set; }
        /// <summary>
        /// The option names of a drop-down field. The tests expect them to become a field's list
        /// values, such as Commercial and Residential.
        /// </summary>
        public List<CustomFieldOption> customFieldOptions { get; set; }
    }

    public class CustomFieldOption
    {
        public string name { get; set; }
    }

    public class Address
    {
        public string address1 { get; set; }
        public string address2 { get; set; }
        public string town { get; set; }
        public string state { get; set; }
        public string country { get; set; }
        public string zipCode { get; set; }
        /// <summary>
        /// Not nullable, unlike the import model's coordinates: a missing latitude or longitude
        /// deserializes as 0.
        /// </summary>
        public double latitude { get; set; }
        public double longitude { get; set; }
    }

    public class TokenRequest
    {
        public string publicKey { get; set; }
        public string privateKey { get; set; }
        public string code { get; set; }
        public string refreshToken { get; set; }
    }

    public class TokenResponse
    {
        public string accessToken { get; set; }
        public string refreshToken { get; set; }
        public DateTime expiry { get; set; }
    }
}
