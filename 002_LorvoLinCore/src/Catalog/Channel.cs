using System.Text.Json.Serialization;

namespace LorvoLin.Core.Catalog;

/// <summary>
/// Un canal TDT (modelo puro: no sabe nada de fuentes).
/// Los campos del JSON van compatibilizados con la clave del config ("canal"), no con la caché.
/// </summary>
public sealed record Channel(
    [property: JsonPropertyName("canal")] string Name,
    [property: JsonPropertyName("numero")] long Number,
    [property: JsonPropertyName("media_code")] string MediaCode,
    [property: JsonPropertyName("token")] string LicenseToken,
    [property: JsonPropertyName("expira")] long ExpiresEpochSec,
    [property: JsonPropertyName("playCode")] string PlayCode,
    [property: JsonPropertyName("logo")] string LogoUrl,
    string Group,
    long GroupId = 0,
    int GroupIndex = 0);
