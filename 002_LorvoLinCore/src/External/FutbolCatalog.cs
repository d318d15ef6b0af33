using LorvoLin.Core.Catalog;

namespace LorvoLin.Core.External;

/// <summary>
/// Cartelera de fútbol para En vivo: los canales de los partidos en vivo de la agenda
/// cuyo stream responde en alguna fuente, como canales <c>futbol~{streamId}</c> del grupo de fútbol (990001).
/// </summary>
public sealed class FutbolCatalog
{
    private readonly FutbolSource _source;
    private IReadOnlyList<Channel> _onAir = [];

    public FutbolCatalog(FutbolSource source) => _source = source;

    public IReadOnlyList<Channel> OnAir => Volatile.Read(ref _onAir);

    /// <summary>Vuelve a leer la agenda y comprueba los streams; true si la lista cambió.
    /// Si la agenda no responde se conserva la lista anterior.</summary>
    public async Task<bool> RefreshAsync()
    {
        IReadOnlyList<MatchEvent> matches;
        try
        {
            matches = await _source.LoadAllMatchesAsync().ConfigureAwait(false);
        }
        catch (Exception)
        {
            return false;
        }
        var candidates = matches.Where(FutbolAgenda.IsLive)
            .SelectMany(m => m.Channels)
            .DistinctBy(c => c.StreamId)
            .ToList();
        var alive = await Task.WhenAll(candidates.Select(c => _source.IsOnAirAsync(c.StreamId))).ConfigureAwait(false);
        var list = candidates.Where((_, i) => alive[i]).Select(ToChannel).ToList();
        if (list.SequenceEqual(OnAir))
        {
            return false;
        }
        Volatile.Write(ref _onAir, list);
        return true;
    }

    private static Channel ToChannel(MatchChannel canal) =>
        new(canal.Name.Length > 0 ? canal.Name : canal.StreamId, 0, canal.StreamId, "",
            0, FutbolSource.PlayCodePrefix + canal.StreamId, null!, "Fútbol", ChannelGroups.FutbolId, 0);
}
