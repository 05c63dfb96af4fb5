/*
 * Request, response and filter shapes for IoT device types, device credentials, devices and their
 * asset mappings, with a generic response envelope around payloads. Credential configuration and
 * device metadata nest one level per provider, with a MapMyIndia property under each wrapper.
 * DeviceCredentialRequestDTO and IotDeviceRequestDTO carry ProductId and TenantId; their update
 * counterparts omit them and keep only the changeable fields. Only the credential configuration
 * and device write requests carry validation attributes; the rest are plain property bags.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// Data holds the payload of type T, while Status, Message, StackTrace and Errors describe the
    /// outcome; Errors maps a key to a list of messages, so one key can report several problems.
    /// </summary>
    public class IotConnectorResponseDTO<T>
    {
        public IotConnectorResponseStatus Status { get; set; }
        public T Data { get; set; }
        public string Message { get; set; }
        public string StackTrace { get; set; }
        public Dictionary<string, List<string>> Errors { get; set; }
    }

    public class IotConnectorDeviceTypesResponseDTO
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public RecordStatus Status { get; set; }
    }

    public class DeviceCredentialRequestDTO
    {
        public int ProductId { get; set; }
        /// <summary>
        /// DeviceType is a raw int in the credential requests, whereas the response and device DTOs
        /// use the IotDeviceTypes enum.
        /// </summary>
        public int DeviceType { get; set; }
        public int TenantId { get; set; }
        public DeviceCredentialConfigurationRequestDTO Configuration { get; set; }
    }

    public class UpdateDeviceCredentialRequestDTO
    {
        public int DeviceType { get; set; }
        public DeviceCredentialConfigurationRequestDTO Configuration { get; set; }
    }

    public class DeviceCredentialConfigurationRequestDTO
    {
        public MapMyIndiaConfigurationRequestDTO MapMyIndia { get; set; }
    }

    public class MapMyIndiaConfigurationRequestDTO
    {
        public string ClientId { get; set; }
        /// <summary>
        /// The request carries ClientSecret, but MapMyIndiaConfigurationResponseDTO below has no
        /// such property, so the secret is not part of that response shape.
        /// </summary>
        public string ClientSecret { get; set; }
        public int PollingIntervalInDays { get; set; }
    }

    public class DeviceCredentialResponseDTO
    {
        public int Id { get; set; }
        public int ProductId { get; set; }
        public int TenantId { get; set; }
        public IotDeviceTypes DeviceType { get; set; }
        public DeviceCredentialConfigurationResponseDTO Configuration { get; set; }
        public IotCredentialStatus CredentialStatus { get; set; }
        public DateTime LastCheckedAt { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public RecordStatus Status { get; set; }
    }

    public class DeviceCredentialDropdownResponseDTO
    {
        public int CredentialId { get; set; }
        public string CredentialName { get; set; }
        public IotCredentialStatus CredentialStatus { get; set; }
    }

    public class DeviceCredentialConfigurationResponseDTO
    {
        public MapMyIndiaConfigurationResponseDTO MapMyIndia { get; set; }
    }

    public class MapMyIndiaConfigurationResponseDTO
    {
        public string ClientId { get; set; }
        public int PollingIntervalInDays { get; set; }
        /// <summary>
        /// LastRunAt and NextRunAt are nullable, so either may be absent from a response.
        /// </summary>
        public DateTime? LastRunAt { get; set; }
        public DateTime? NextRunAt { get; set; }
    }

    public class IotDeviceRequestDTO
    {
        public int ProductId { get; set; }
        public string Ssid { get; set; }
        public int TenantId { get; set; }
        public int DeviceCredentialId { get; set; }
        public IotDeviceTypes DeviceType { get; set; }
        public DeviceMetadata Metadata { get; set; }
    }

    public class IotDeviceUpdateRequestDTO
    {
        public string Ssid { get; set; }
        public int DeviceCredentialId { get; set; }
        public IotDeviceTypes DeviceType { get; set; }
        public DeviceMetadata Metadata { get; set; }
    }

    public class IotConnectorDeviceResponseDTO
    {
        public int Id { get; set; }
        public string Ssid { get; set; }
        public int ProductId { get; set; }
        public int TenantId { get; set; }
        public IotDeviceTypes Type { get; set; }
        public DeviceMetadata Metadata { get; set; }
        /// <summary>
        /// Nullable here, although the device requests declare DeviceCredentialId as a plain int,
        /// so a device response may have none.
        /// </summary>
        public int? DeviceCredentialId { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public RecordStatus Status { get; set; }
    }

    public class IotDeviceSnapshotDTO
    {
        /// <summary>
        /// Odometer is a decimal, keeping fractional readings exact in base ten.
        /// </summary>
        public decimal Odometer { get; set; }
    }
    
    /// <summary>
    /// Paging uses plain ints that default to 0 when omitted; SortingColumn and SortingOrder are
    /// separate lists of strings.
    /// </summary>
    public class IotDeviceTypeAssetsFilter
    {
        public int PageNumber { get; set; }
        public int PageLimit { get; set; }
        public string SearchTerm { get; set; }
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
    }

    public class IotDeviceCredentialFilter
    {
        public int PageNumber { get; set; }
        public int PageLimit { get; set; }
        public string SearchTerm { get; set; }
    }

    public class IotDeviceFilter
    {
        /// <summary>
        /// Both ids are nullable, so a filter may leave device type or asset unset.
        /// </summary>
        public int? DeviceTypeId { get; set; }
        public int? AssetId { get; set; }
        public int PageNumber { get; set; }
        public int PageLimit { get; set; }
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
    }

    public class IotDeviceTypesResponseDTO
    {
        public int DeviceTypeId { get; set; }
        public string DeviceTypeName { get; set; }
        public int NumAssets { get; set; }
        public DateTime CreatedOn { get; set; }
    }

    public class IotAssetsResponseDTO
    {
        public string AssetUid { get; set; }
        public string AssetName { get; set; }
        public int AssetId { get; set; }
        /// <summary>
        /// CreatedOn is a string here, unlike the DateTime used by the other asset DTOs.
        /// </summary>
        public string CreatedOn { get; set; }
        public string DeviceTypeName { get; set; }
        public int DeviceTypeId { get; set; }
    }

    public class IotDeviceAssetsMappingDTO
    {
        /// <summary>
        /// AssetId is nullable, so a mapping row can describe a device with no asset.
        /// </summary>
        public int? AssetId { get; set; }
        public string AssetUid { get; set; }
        public string AssetName { get; set; }
        public int DeviceId { get; set; }
        public int DeviceTypeId { get; set; }
        public IotDeviceTypes DeviceType { get; set; }
        public string DeviceSsid { get; set; }
        public DateTime CreatedOn { get; set; }
    }

    public class IotDeviceAssetsResponseDTO
    {
        public int AssetId { get; set; }
        public string AssetUid { get; set; }
        public string AssetName { get; set; }
        public string AssetType { get; set; }
        public DateTime CreatedOn { get; set; }
    }

    public class IotSingleDeviceResponseDTO
    {
        public int Id { get; set; }
        public string Ssid { get; set; }
        public IotDeviceTypes Type { get; set; }
        /// <summary>
        /// Type is the enum and TypeId a separate nullable int; DeviceSnapshot uses
        /// AssociateMapMyIndiaIotDeviceInitialValueDTO rather than IotDeviceSnapshotDTO.
        /// </summary>
        public int? TypeId { get; set; }
        public DeviceMetadata Metadata { get; set; }
        public AssociateMapMyIndiaIotDeviceInitialValueDTO DeviceSnapshot { get; set; }
        public int? DeviceCredentialId { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public RecordStatus Status { get; set; }
    }

    public class IotDeviceCredentialRequestDTO
    {
        public MapMyIndiaDeviceConfigurationRequestDTO MapMyIndia { get; set; }
    }

    public class MapMyIndiaDeviceConfigurationRequestDTO
    {
        /// <summary>
        /// Both Required and StringLength apply: null or empty fails, lengths 1 to 200 pass, so 201
        /// characters fails.
        /// </summary>
        [Required(ErrorMessage = "Client ID is required")]
        [StringLength(200, MinimumLength = 1, ErrorMessage = "Client ID length must be between 1 and 200 characters")]
        public string ClientId { get; set; }

        [Required(ErrorMessage = "Client secret is required")]
        [StringLength(200, MinimumLength = 1, ErrorMessage = "Client secret must be between 1 and 200 characters")]
        public string ClientSecret { get; set; }

        /// <summary>
        /// PollingIntervalInDays is an int, so an omitted value deserialises as 0; Range then
        /// rejects it, as it does 31, while 1 and 30 pass.
        /// </summary>
        [Required(ErrorMessage = "Polling interval is required")]
        [Range(1, 30, ErrorMessage = "Polling interval must be between 1 and 30 days")]
        public int PollingIntervalInDays { get; set; }
    }

    public class IotDeviceCredentialResponseDTO
    {
        /// <summary>
        /// A list, so one response can return several MapMyIndia credential configurations, while
        /// the request wrapper holds a single one.
        /// </summary>
        public List<MapMyIndiaDeviceConfigurationResponseDTO> MapMyIndia { get; set; }
    }

    public class MapMyIndiaDeviceConfigurationResponseDTO
    {
        public int DeviceCredentialId { get; set; }
        public string ClientId { get; set; }
        public int PollingIntervalInDays { get; set; }
        public DateTime ModifiedOn { get; set; }
        /// <summary>
        /// HealthStatus uses the same IotCredentialStatus enum that the other credential DTOs
        /// expose as CredentialStatus.
        /// </summary>
        public IotCredentialStatus HealthStatus { get; set; }
    }

    public class IotWriteDeviceRequestDTO
    {
        /// <summary>
        /// Ssid must be non-empty and at most 200 characters, so 200 passes and 201 fails with the
        /// length message.
        /// </summary>
        [Required(ErrorMessage = "Field is required")]
        [MaxLength(200, ErrorMessage = "Invalid length of field")]
        public string Ssid { get; set; }
        
        [Required(ErrorMessage = "Field is required")]
        public int DeviceCredentialId { get; set; }
        
        [Required(ErrorMessage = "Field is required")]
        public IotDeviceTypes DeviceType { get; set; }
        
        /// <summary>
        /// Metadata must be non-null; its MapMyIndia part and the DeviceId inside it carry no
        /// attributes of their own.
        /// </summary>
        [Required(ErrorMessage = "Field is required")]
        public DeviceMetadata Metadata { get; set; }
    }

    public class DeviceMetadata
    {
        public MapMyIndiaDeviceMetadata MapMyIndia { get; set; }
    }

    public class MapMyIndiaDeviceMetadata
    {
        public string DeviceId { get; set; }
    }
}
