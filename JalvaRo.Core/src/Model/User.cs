/*
 * Describes a user profile for serialization with Json.NET. Each property is mapped to an explicit
 * JSON name, and null values are left out of the output, so only the fields that were set are
 * sent. The constructor fixes the caller's user id, and everything else is filled in by setters.
 * The two dates go through DateTimeConverter, and CustomAttributes carries free-form extra data.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace JalvaRo.Model
{
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class User
    {
        /// <summary>
        /// JSON names differ from the property names here and for ClientUserId ("usem", "ide").
        /// Renaming the property does not change the wire format, but editing the attribute does.
        /// </summary>
        [JsonProperty(PropertyName = "usem")]
        public string Email { get; set; }

        /// <summary>
        /// Code outside the class can set this only through the constructor.
        /// </summary>
        [JsonProperty(PropertyName = "ide")]
        public string ClientUserId { get; private set; }

        [JsonProperty(PropertyName = "userHash")]
        public string UserHash { get; set; }

        [JsonProperty(PropertyName = "gender")]
        public string Gender { get; set; }

        [JsonProperty(PropertyName = "firstName")]
        public string FirstName { get; set; }

        [JsonProperty(PropertyName = "lastName")]
        public string LastName { get; set; }

        /// <summary>
        /// Nullable so an unset date is omitted instead of written as a default value.
        /// </summary>
        [JsonProperty(PropertyName = "signUpDate")]
        [JsonConverter(typeof(DateTimeConverter))]
        public DateTime? SignUpDate { get; set; }

        [JsonProperty(PropertyName = "title")]
        public string Title { get; set; }

        [JsonProperty(PropertyName = "role")]
        public string Role { get; set; }

        /// <summary>
        /// Nullable numeric fields such as this one are omitted when unset, rather than sent as 0.
        /// </summary>
        [JsonProperty(PropertyName = "score")]
        public int? Score { get; set; }

        [JsonProperty(PropertyName = "subscriptionId")]
        public string SubscriptionId { get; set; }

        [JsonProperty(PropertyName = "phone")]
        public string Phone { get; set; }

        [JsonProperty(PropertyName = "countryCode")]
        public string CountryCode { get; set; }

        [JsonProperty(PropertyName = "countryName")]
        public string CountryName { get; set; }

        [JsonProperty(PropertyName = "stateCode")]
        public string StateCode { get; set; }

        [JsonProperty(PropertyName = "stateName")]
        public string StateName { get; set; }

        [JsonProperty(PropertyName = "city")]
        public string City { get; set; }

        [JsonProperty(PropertyName = "street")]
        public string Street { get; set; }

        [JsonProperty(PropertyName = "continent")]
        public string Continent { get; set; }

        [JsonProperty(PropertyName = "postalCode")]
        public string PostalCode { get; set; }

        [JsonProperty(PropertyName = "regionName")]
        public string RegionName { get; set; }

        [JsonProperty(PropertyName = "timeZone")]
        public string TimeZone { get; set; }

        [JsonProperty(PropertyName = "latitude")]
        public double? Latitude { get; set; }

        [JsonProperty(PropertyName = "longitude")]
        public double? Longitude { get; set; }

        [JsonProperty(PropertyName = "organization")]
        public string Organization { get; set; }

        [JsonProperty(PropertyName = "organizationEmployees")]
        public string OrganizationEmployees { get; set; }

        [JsonProperty(PropertyName = "organizationRevenue")]
        public string OrganizationRevenue { get; set; }

        [JsonProperty(PropertyName = "organizationIndustry")]
        public string OrganizationIndustry { get; set; }

        [JsonProperty(PropertyName = "organizationSicCode")]
        public int? OrganizationSicCode { get; set; }

        [JsonProperty(PropertyName = "organizationDuns")]
        public long? OrganizationDuns { get; set; }

        /// <summary>
        /// Internal, yet the [JsonProperty] attribute makes Json.NET include it in serialized
        /// output.
        /// </summary>
        [JsonProperty(PropertyName = "accountId")]
        internal string AccountId { get; set; }

        [JsonProperty(PropertyName = "firstVisitDate")]
        [JsonConverter(typeof(DateTimeConverter))]
        public DateTime? FirstVisitDate { get; set; }

        [JsonProperty(PropertyName = "sfdcContactId")]
        public string SfdcContactId { get; set; }

        /// <summary>
        /// Free-form extra attributes. The dictionary is serialized as a nested JSON object, or
        /// omitted when null.
        /// </summary>
        [JsonProperty(PropertyName = "customAttributes")]
        public IDictionary<string, object> CustomAttributes { get; set; }

        /// <summary>
        /// The id is stored as ClientUserId and sent under "ide". Every other field starts null.
        /// </summary>
        public User(string id)
        {
            this.ClientUserId = id;
        }
    }
}
