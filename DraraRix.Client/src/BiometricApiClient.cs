/*
 * Immutable records for biometric device status, unrecognised PINs, recent punches and import
 * results, with one page record grouping the first three lists.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DraraRix.Client
{
    public sealed record BiometricDevice(
        string Id, string SerialNo, string Name, bool Enabled,
        DateTimeOffset? LastSeenAt, string? LastIp, DateTimeOffset? CreatedAt,
        int Today, bool Online);

    public sealed record BiometricUnknownPin(string Pin, int N, string Last);

    public sealed record BiometricPunch(
        string Pin, string PunchedAt, string Result,
        string Source, string FullName, string Device);

    public sealed record BiometricPage(
        IReadOnlyList<BiometricDevice> Devices,
        [property: JsonPropertyName("unknown_pins")] IReadOnlyList<BiometricUnknownPin> Unknown,
        IReadOnlyList<BiometricPunch> Recent);

    public sealed record PunchesImported(
        int Taken, int Lines, string Message,
        string Template, IReadOnlyDictionary<string, string> Args);
}
