/*
 * Defines the enumerations shared by data sources: scheduler actions, run status, log levels and
 * field types. Status and field type use StringEnumConverter, so Newtonsoft writes and reads them
 * as their EnumMember strings. The other two have no converter and, under Newtonsoft defaults,
 * serialize as integers.
 */
using System;
using BravaLor.GeneralLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace BravaLor.Datasource2
{
    public enum TDatasourceSchedulerAction
    {
        StartDelta,
        StartFull,
        RestartDelta,
        RestartFull,
        Cancel,
        Proceed,
        Ignore,
        Idle
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum TDatasourceStatusEnum
    {
        [EnumMember(Value = "Initializing")]
        Initializing,
        [EnumMember(Value = "Authentication")]
        Authentication,
        [EnumMember(Value = "Authorization")]
        Authorization,
        /// <summary>
        /// Some EnumMember strings differ from the member names; for example, DownloadData is
        /// written and read as "Downloading data". Renaming such a member leaves the JSON
        /// unchanged, but changing a Value stops it matching strings written earlier.
        /// </summary>
        [EnumMember(Value = "Downloading data")]
        DownloadData,
        [EnumMember(Value = "Reading data")]
        ReadData,
        [EnumMember(Value = "Processing")]
        Processing,
        [EnumMember(Value = "UploadingData")]
        UploadingData,
        [EnumMember(Value = "UpdatingDatabase")]
        UpdatingDatabase,
        [EnumMember(Value = "Cancelling")]
        Cancelling,
        [EnumMember(Value = "Cancelled")]
        Cancelled,
        [EnumMember(Value = "Failed")]
        Failed,
        [EnumMember(Value = "Idle")]
        Idle
    }

    /// <summary>
    /// Members take the values 0 through 5 in declared order, from Off to Trace, so inserting or
    /// reordering members changes any stored integers.
    /// </summary>
    public enum TDatasourceLogLevelEnum
    {
        Off,
        Error,
        Warning,
        Info,
        Debug,
        Trace
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum TDatasourceFieldTypeEnum
    {
        [EnumMember(Value = "Custom field")]
        Custom,
        [EnumMember(Value = "Name")]
        Name,
        [EnumMember(Value = "Phone number")]
        PhoneNumber,
        [EnumMember(Value = "Destination")]
        Destination,
        [EnumMember(Value = "Address")]
        Address,
        [EnumMember(Value = "City")]
        City,
        [EnumMember(Value = "Country")]
        Country,
        [EnumMember(Value = "Email")]
        Email,
        [EnumMember(Value = "Uri")]
        Uri,
        [EnumMember(Value = "Organization")]
        Organization
    }
}
