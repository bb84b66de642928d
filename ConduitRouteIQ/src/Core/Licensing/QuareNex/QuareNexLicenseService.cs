/*
 * Defines the JSON data contracts sent to and received from the online license service, plus the
 * record cached on disk. Each DataMember Name maps a property to a camelCase JSON name. A member
 * marked EmitDefaultValue = false is left out of the output when it holds its default, so null
 * strings and zero ints are dropped. All three requests send a product, a license key and a
 * machine id, and validate and deactivate can also send an activation id. The response contract
 * keeps only the result, authorization token, error, message and seat counts.
 */
using System;
using System.Runtime.Serialization;
using ConduitRouteIQ.Utilities;

namespace ConduitRouteIQ.Core.Licensing.QuareNex
{
    /// <summary>
    /// License activate request contract (camelCase JSON).
    /// </summary>
    [DataContract]
    public sealed class ActivationRequest
    {
        [DataMember(Name = "product")] public string Product { get; set; }
        [DataMember(Name = "productVersion")] public string ProductVersion { get; set; }
        [DataMember(Name = "licenseKey")] public string LicenseKey { get; set; }
        [DataMember(Name = "machineId")] public string MachineId { get; set; }
        [DataMember(Name = "machineName", EmitDefaultValue = false)] public string MachineName { get; set; }
        [DataMember(Name = "userName", EmitDefaultValue = false)] public string UserName { get; set; }
        [DataMember(Name = "clientVersion", EmitDefaultValue = false)] public string ClientVersion { get; set; }
    }

    [DataContract]
    public sealed class ValidationRequest
    {
        [DataMember(Name = "product")] public string Product { get; set; }
        [DataMember(Name = "licenseKey")] public string LicenseKey { get; set; }
        [DataMember(Name = "machineId")] public string MachineId { get; set; }
        /// <summary>
        /// Left out of the JSON when null, so a request with no known activation id sends only the
        /// product, key and machine id.
        /// </summary>
        [DataMember(Name = "activationId", EmitDefaultValue = false)] public string ActivationId { get; set; }
    }

    [DataContract]
    public sealed class DeactivationRequest
    {
        [DataMember(Name = "product")] public string Product { get; set; }
        [DataMember(Name = "licenseKey")] public string LicenseKey { get; set; }
        [DataMember(Name = "machineId")] public string MachineId { get; set; }
        [DataMember(Name = "activationId", EmitDefaultValue = false)] public string ActivationId { get; set; }
    }

    /// <summary>
    /// The subset of the activate/validate response the commercial gate uses.
    /// </summary>
    [DataContract]
    public sealed class ActivationResponse
    {
        [DataMember(Name = "result", EmitDefaultValue = false)] public string Result { get; set; }
        [DataMember(Name = "authorization", EmitDefaultValue = false)] public string Authorization { get; set; }
        [DataMember(Name = "error", EmitDefaultValue = false)] public string Error { get; set; }
        [DataMember(Name = "message", EmitDefaultValue = false)] public string Message { get; set; }
        /// <summary>
        /// Because EmitDefaultValue is false, a seat count of 0 is never written. When reading, a
        /// missing member leaves the property at 0, so an absent count and a zero count look the
        /// same.
        /// </summary>
        [DataMember(Name = "seatsInUse", EmitDefaultValue = false)] public int SeatsInUse { get; set; }
        [DataMember(Name = "seatLimit", EmitDefaultValue = false)] public int SeatLimit { get; set; }
    }

    /// <summary>
    /// Durable on-disk cache of the authorization, persisted by
    /// <see cref="QuareNexAuthorizationStore"/> (schemaVersion 1).
    /// </summary>
    [DataContract]
    public sealed class AuthorizationRecord
    {
        /// <summary>
        /// Always written, even when 0, unlike the optional members.
        /// QuareNexAuthorizationStore.Save turns 0 into 1 before it writes.
        /// </summary>
        [DataMember(Name = "schemaVersion")] public int SchemaVersion { get; set; }

        /// <summary>The cached authorization token, if any.</summary>
        [DataMember(Name = "token", EmitDefaultValue = false)] public string Token { get; set; }

        /// <summary>The offline <c>CRIQ1.</c> key, if any.</summary>
        [DataMember(Name = "licenseKey", EmitDefaultValue = false)] public string LicenseKey { get; set; }

        /// <summary>UTC instant the authorization was cached.</summary>
        [DataMember(Name = "cachedUtc")] public DateTime CachedUtc { get; set; }

        /// <summary>UTC instant of the last successful server validate, if any.</summary>
        [DataMember(Name = "lastValidatedUtc", EmitDefaultValue = false)] public DateTime LastValidatedUtc { get; set; }
    }
}
