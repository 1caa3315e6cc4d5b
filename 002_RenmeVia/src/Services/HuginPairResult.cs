/*
 * Immutable record holding one result's identifiers, licence expiry, tax ID and department names.
 */
using System.Collections.Generic;

namespace RenmeVia.Services;

/// <summary>
/// Record equality compares Departments with the list's own Equals, which for List&lt;T&gt; checks
/// reference rather than contents.
/// </summary>
public sealed record HuginPairResult(
    string SerialNo,
    string HardwareId,
    string SoftwareId,
    string LicenceExpirationDate,
    string MerchantTaxId,
    IReadOnlyList<string> Departments);
