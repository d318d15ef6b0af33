using LorvoLin.Core.Catalog;

namespace LorvoLin.Core.Playback;

/// <summary>
/// Cómo se reproduce un canal: si su media code ya es una URL de stream va directo al reproductor;
/// cualquier otro es un canal del portal y pasa por el relay.
/// </summary>
public static class StreamSpec
{
    public static bool IsDirect(Channel channel) =>
        channel.MediaCode.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
        channel.MediaCode.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    public static string PlaybackUrl(Channel channel, string relayBaseUrl) =>
        IsDirect(channel) ? channel.MediaCode : $"{relayBaseUrl}/live/{Uri.EscapeDataString(channel.MediaCode)}/index.m3u8";
}
