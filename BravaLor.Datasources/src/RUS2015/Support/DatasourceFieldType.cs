/*
 * Field categories that Json.NET writes and reads as the strings in their EnumMember attributes,
 * such as "Phone number", rather than as integers or member names.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace BravaLor.Datasources.RUS2015.Support
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum DatasourceFieldType
    {
        /// <summary>
        /// Custom is first, so value 0 and the default.
        /// </summary>
        [EnumMember(Value = "Custom field")] Custom,
        [EnumMember(Value = "Name")] Name,
        [EnumMember(Value = "Phone number")] PhoneNumber,
        [EnumMember(Value = "Destination")] Destination,
        [EnumMember(Value = "Address")] Address,
        [EnumMember(Value = "City")] City,
        [EnumMember(Value = "Country")] Country,
        [EnumMember(Value = "Email")] Email,
        [EnumMember(Value = "Uri")] Uri,
        [EnumMember(Value = "Organization")] Organization,
    }
}
