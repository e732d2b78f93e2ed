/*
 * Defines the signed license format and its operations: canonical JSON serialization, RSA-SHA256
 * signing and verification, Base64 transport encoding, and mapping feature names to
 * LicenseFeatures flags. Sign and Verify both serialize the payload with one shared set of
 * options, so changing those options or the payload's properties changes which signatures verify.
 * The date converters pin timestamps to one UTC text form for the same reason. DecodeDocument
 * accepts either raw JSON or the Base64 form that EncodeDocument produces.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace OBMETO.MachineMonitor.Core.Licensing;

/// <summary>UTC timestamps serialized as <c>yyyy-MM-ddTHH:mm:ssZ</c> (fixed) so sign + verify match across .NET versions.</summary>
public sealed class UtcDateTimeOffsetJsonConverter : JsonConverter<DateTimeOffset>
{
    /// <summary>
    /// Only whole seconds are written. Because Verify re-serializes the decoded payload, a
    /// read-then-write round trip still reproduces the signed text.
    /// </summary>
    private const string Format = "yyyy-MM-ddTHH:mm:ssZ";

    /// <summary>
    /// Accepts any round-trippable date text, not only the fixed format, and normalizes it to
    /// offset zero; a JSON null throws JsonException.
    /// </summary>
    public override DateTimeOffset Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        DateTimeOffset.Parse(reader.GetString() ?? throw new JsonException("null date"), null, System.Globalization.DateTimeStyles.RoundtripKind)
            .ToUniversalTime();

    /// <summary>
    /// Converts to UTC before formatting so the literal trailing Z is accurate whatever offset the
    /// value had.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToUniversalTime().ToString(Format));
}

public sealed class NullableUtcDateTimeOffsetJsonConverter : JsonConverter<DateTimeOffset?>
{
    private readonly UtcDateTimeOffsetJsonConverter _inner = new();

    /// <summary>
    /// A null token maps to null; anything else goes to the non-nullable converter.
    /// </summary>
    public override DateTimeOffset? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.TokenType == JsonTokenType.Null ? null : _inner.Read(ref reader, typeof(DateTimeOffset), options);

    public override void Write(Utf8JsonWriter writer, DateTimeOffset? value, JsonSerializerOptions options)
    {
        if (value is null)
            writer.WriteNullValue();
        else
            _inner.Write(writer, value.Value, options);
    }
}

/// <summary>Canonical license payload (signed JSON).</summary>
public sealed class LicensePayload
{
    public string LicenseId { get; set; } = "";
    public string Product { get; set; } = "OBMETO-Machine-Monitor";
    public string Edition { get; set; } = "Standard";
    public string Customer { get; set; } = "";
    public string HardwareId { get; set; } = "";
    public int MaxMachines { get; set; } = 1;
    public int MaxSeats { get; set; } = 1;
    public string[] Features { get; set; } = Array.Empty<string>();
    /// <summary>Commercial SKU, e.g. MM-SHOP-5-MONTHLY or MM-FREE-2. Null = infer from Edition + MaxMachines.</summary>
    public string? Sku { get; set; }
    /// <summary>
    /// These property-level converters fix the date text that ends up in the signed JSON.
    /// </summary>
    [JsonConverter(typeof(UtcDateTimeOffsetJsonConverter))]
    public DateTimeOffset IssuedAt { get; set; }
    [JsonConverter(typeof(NullableUtcDateTimeOffsetJsonConverter))]
    public DateTimeOffset? ExpiresAt { get; set; }
}

/// <summary>
/// The signature covers only the payload, not this wrapper.
/// </summary>
public sealed class SignedLicenseDocument
{
    public LicensePayload Payload { get; set; } = new();
    /// <summary>Base64 RSA-SHA256 signature over canonical JSON of Payload.</summary>
    public string Signature { get; set; } = "";
}

public static class LicenseCrypto
{
    /// <summary>
    /// Shared by signing, verifying and encoding. The camelCase names and the omission of null
    /// properties, such as an absent Sku or ExpiresAt, are part of the signed bytes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false
    };
    public const string EmbeddedPublicKeyPem = """
-----BEGIN RSA PUBLIC KEY-----
MIIBCgKCAQEAzLOLduoeiUC7iE9XnpBelw+k92gVglI61NSSoXTdfgcXnT07KP4d
zbiTLuOQdjTspmXv+o312MIh4c7vAwy4rFRma3hf0jt3EGxfFxO421H5n3OkTYbs
T2A42pLUoRQPaOko4iiUrU3HtVNEwyVA+KbdTGNilBMezlGS77wQel6WRt+7x/T8
5C8ejTPjO5TYf3D3d/pO2XGHKOb3RssQxl6j1B8C4iyKNpsy3IShJ/9N64qCdMtj
Um6Lj0APxI9I240dd9Osgz/FV9/PmgKgtqwnbkXXyffJc4X43jhin3bLMYQTcxHk
x9xb8STkFw9RR21nn61fa6yfz61lJa2HnQIDAQAB
-----END RSA PUBLIC KEY-----
""";

    public static string CanonicalPayloadJson(LicensePayload payload)
        => JsonSerializer.Serialize(payload, JsonOpts);

    /// <summary>
    /// Signs the UTF-8 canonical JSON using SHA-256 with PKCS#1 v1.5 padding; the Base64 result
    /// belongs in SignedLicenseDocument.Signature.
    /// </summary>
    public static string Sign(LicensePayload payload, string privateKeyPem)
    {
        using var rsa = RSA.Create();
        rsa.ImportFromPem(privateKeyPem);
        var body = Encoding.UTF8.GetBytes(CanonicalPayloadJson(payload));
        var sig = rsa.SignData(body, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return Convert.ToBase64String(sig);
    }

    /// <summary>
    /// Rebuilds the canonical JSON from the decoded payload rather than keeping the original text,
    /// so verification relies on serialization being deterministic. Any exception, such as bad PEM
    /// or bad Base64, yields false.
    /// </summary>
    public static bool Verify(SignedLicenseDocument doc, string? publicKeyPem = null)
    {
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKeyPem ?? EmbeddedPublicKeyPem);
            var body = Encoding.UTF8.GetBytes(CanonicalPayloadJson(doc.Payload));
            var sig = Convert.FromBase64String(doc.Signature);
            return rsa.VerifyData(body, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch
        {
            return false;
        }
    }

    public static string EncodeDocument(SignedLicenseDocument doc)
    {
        var json = JsonSerializer.Serialize(doc, JsonOpts);
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
    }

    public static SignedLicenseDocument? DecodeDocument(string licenseText)
    {
        try
        {
            var text = licenseText.Trim();
            // A leading brace means plain JSON; anything else is treated as Base64 of JSON.
            // Malformed or null input returns null instead of throwing.
            if (text.StartsWith('{'))
                return JsonSerializer.Deserialize<SignedLicenseDocument>(text, JsonOpts);

            var json = Encoding.UTF8.GetString(Convert.FromBase64String(text));
            return JsonSerializer.Deserialize<SignedLicenseDocument>(json, JsonOpts);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Names are matched after trimming and upper-casing, and unknown names add nothing. Example:
    /// [" oee", "reports", "x"] gives Oee | Reports, while PRO or ALL adds LicenseFeatures.Pro.
    /// </summary>
    public static LicenseFeatures ParseFeatures(IEnumerable<string> features)
    {
        var flags = LicenseFeatures.None;
        foreach (var f in features)
        {
            flags |= f.Trim().ToUpperInvariant() switch
            {
                "DISCOVERY" => LicenseFeatures.Discovery,
                "COLLECT" => LicenseFeatures.Collect,
                "OEE" => LicenseFeatures.Oee,
                "REPORTS" => LicenseFeatures.Reports,
                "INTELLIGENCE" => LicenseFeatures.Intelligence,
                "STANDARD" => LicenseFeatures.Standard,
                "PRO" or "ALL" => LicenseFeatures.Pro,
                _ => LicenseFeatures.None
            };
        }

        return flags;
    }

    /// <summary>
    /// Only the five individual flags are checked, so Standard, Pro or any other bits get no name
    /// of their own.
    /// </summary>
    public static string[] FeatureNames(LicenseFeatures features)
    {
        var list = new List<string>();
        if (features.HasFlag(LicenseFeatures.Discovery)) list.Add("Discovery");
        if (features.HasFlag(LicenseFeatures.Collect)) list.Add("Collect");
        if (features.HasFlag(LicenseFeatures.Oee)) list.Add("Oee");
        if (features.HasFlag(LicenseFeatures.Reports)) list.Add("Reports");
        if (features.HasFlag(LicenseFeatures.Intelligence)) list.Add("Intelligence");
        return list.ToArray();
    }
}
