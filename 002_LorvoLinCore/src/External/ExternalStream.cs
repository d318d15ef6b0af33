namespace LorvoLin.Core.External;

/// <summary>Stream externo resuelto: la playlist y las cabeceras (User-Agent, Referer) que exige su fuente.</summary>
public sealed record ExternalStream(Uri Url, IReadOnlyDictionary<string, string> Headers);
