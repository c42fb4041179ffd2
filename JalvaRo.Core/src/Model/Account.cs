/*
 * Holds an account's descriptive data (firmographics such as industry, headcount, SIC and NAICS
 * codes, plan and website, plus location and time zone) for JSON serialization. Each property maps
 * to a camelCase key. Because of ItemNullValueHandling.Ignore, any property left null is omitted
 * from the output rather than written as null.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace JalvaRo.Model
{
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class Account
    {
        /// <summary>
        /// The setter is private, so from code the id can only come through the constructor.
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        public string AccountID { get; private set; }

        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "trackedSubscriptionId")]
        public string TrackedSubscriptionId { get; set; }

        [JsonProperty(PropertyName = "industry")]
        public string Industry { get; set; }

        /// <summary>
        /// Nullable, so an unknown headcount is left out of the JSON instead of being sent as 0.
        /// </summary>
        [JsonProperty(PropertyName = "numberOfEmployees")]
        public int? NumberOfEmployees { get; set; }

        [JsonProperty(PropertyName = "sicCode")]
        public string SicCode { get; set; }

        [JsonProperty(PropertyName = "website")]
        public string WebSite { get; set; }

        [JsonProperty(PropertyName = "naicsCode")]
        public string NaicsCode { get; set; }

        [JsonProperty(PropertyName = "plan")]
        public string Plan { get; set; }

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

        /// <summary>
        /// Latitude and longitude are nullable, so an unknown position is omitted rather than sent
        /// as 0,0.
        /// </summary>
        [JsonProperty(PropertyName = "latitude")]
        public double? Latitude { get; set; }

        [JsonProperty(PropertyName = "longitude")]
        public double? Longitude { get; set; }

        [JsonProperty(PropertyName = "sfdcId")]
        public string SfdcId { get; set; }

        /// <summary>
        /// Values are serialized by their runtime type as one nested object. A null dictionary
        /// omits the key entirely.
        /// </summary>
        [JsonProperty(PropertyName = "customAttributes")]
        public IDictionary<string, object> CustomAttributes { get; set; }

        /// <summary>
        /// Any string is accepted, including null; a null id is then omitted from the JSON like any
        /// other null property.
        /// </summary>
        public Account(string id) { AccountID = id; }
    }
}
