namespace LorvoLin.Core.Catalog;

/// <summary>A category tab in the UI with its channels.</summary>
public sealed record ChannelGroup(long Id, string Name, IReadOnlyList<Channel> Channels);
