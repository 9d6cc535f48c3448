/*
 * Status values that Json.NET writes as their EnumMember strings, so DownloadData and ReadData
 * appear as "Downloading data" and "Reading data", not as member names.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace BravaLor.Datasources.RUS2015.Support
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum DatasourceStatus
    {
        /// <summary>
        /// Initializing is value 0 and hence the default for an unset status.
        /// </summary>
        [EnumMember(Value = "Initializing")] Initializing,
        [EnumMember(Value = "Authentication")] Authentication,
        [EnumMember(Value = "Authorization")] Authorization,
        [EnumMember(Value = "Downloading data")] DownloadData,
        [EnumMember(Value = "Reading data")] ReadData,
        [EnumMember(Value = "Processing")] Processing,
        [EnumMember(Value = "Cancelling")] Cancelling,
        [EnumMember(Value = "Cancelled")] Cancelled,
        [EnumMember(Value = "Failed")] Failed,
        [EnumMember(Value = "Idle")] Idle,
    }
}
