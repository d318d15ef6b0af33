namespace LorvoLin.Core.Vod;

/// <summary>Catalog browse category.</summary>
public sealed record VodCategory(long Id, string Name);
