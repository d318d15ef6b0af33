namespace LorvoLin.Core.Vod;

/// <summary>Un subtítulo: texto mostrado entre <c>StartMs</c> y <c>EndMs</c>.</summary>
public sealed record SubCue(long StartMs, long EndMs, string Text);
