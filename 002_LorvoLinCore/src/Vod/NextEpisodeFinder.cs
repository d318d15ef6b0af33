/*
 * Finds the episode before or after a given one in a series, crossing into neighbouring seasons
 * when needed, and feeds a season and episode picker with thumbnails and durations. Every public
 * entry point first checks the id for one of the two external play codes and hands off to that
 * source. Anything else is read from the catalog through AssetAsync, which turns any failure other
 * than cancellation into null. For catalog series, the seasons come from the series asset's
 * sameSeasonSeriesList and are sorted ascending by number, and each season's episodes come from
 * Episodes, sorted by episode number. Failures end as null or an empty list, while cancellation
 * always propagates.
 */
using System.Text.Json.Nodes;

namespace LorvoLin.Core.Vod;

/// <summary>
/// Resuelve el episodio siguiente y anterior a uno dado. La temporada entera
/// se carga de una vez (un único asset de la temporada trae su lista de
/// episodios) y se busca a cuál pertenece el episodio; al cruzar de temporada
/// se reutiliza la MISMA caché.
/// </summary>
public static class NextEpisodeFinder
{
    /// <summary>Episodio siguiente, o null si es el último de la última temporada.</summary>
    public static Task<NextEpisode?> FindAsync(VodCatalog catalog, string seriesId, string programId, CancellationToken ct = default)
        => NeighborAsync(catalog, seriesId, programId, +1, ct);

    /// <summary>Episodio anterior, o null si es el primero de la primera temporada.</summary>
    public static Task<NextEpisode?> FindPreviousAsync(VodCatalog catalog, string seriesId, string programId, CancellationToken ct = default)
        => NeighborAsync(catalog, seriesId, programId, -1, ct);

    private static async Task<NextEpisode?> NeighborAsync(
        VodCatalog catalog, string seriesId, string programId, int step, CancellationToken ct)
    {
        // Empty ids, or a program id of "_", return null before any source is contacted.
        if (seriesId.Length == 0 || programId.Length == 0 || programId == "_") return null;
        // Routing depends only on the series id; each external helper then rejects a program id
        // that is not in its own play-code format.
        if (External.LaMovieSource.IsLaMoviePlayCode(seriesId))
            return await LaMovieNeighborAsync(seriesId, programId, step, ct).ConfigureAwait(false);
        if (External.PocketSource.IsPocketPlayCode(seriesId))
            return await PocketNeighborAsync(seriesId, programId, step, ct).ConfigureAwait(false);
        // AssetAsync already maps fetch errors to null, so an unreachable series and an unknown
        // series give the same null result.
        var series = await AssetAsync(catalog, seriesId, ct).ConfigureAwait(false);
        if (series is null) return null;

        // La temporada de la serie y sus hermanas salen del mismo asset; los
        // episodios de la serie ya cargados quedan en la caché.
        var cache = new Dictionary<string, List<Ep>> { [seriesId] = Episodes(series) };
        // A missing or non-array list counts as empty, so the series itself ends up as the only
        // season.
        var same = series["sameSeasonSeriesList"] as JsonArray ?? new JsonArray();
        // An unparsable seasonNumber becomes 0, which sorts ahead of season 1; entries without a
        // contentId are dropped.
        var seasons = same.OfType<JsonObject>()
            .Select(s => new Season(
                s["contentId"]?.ToString() ?? "",
                int.TryParse(s["seasonNumber"]?.ToString(), out var n) ? n : 0))
            .Where(s => s.ContentId.Length > 0).ToList();
        // A veces la temporada actual no aparece en su lista (es la del item);
        // se inserta al frente por si interesa ofrecerla como destino de salto.
        if (seasons.All(s => s.ContentId != seriesId)) seasons.Insert(0, new Season(seriesId, 1));

        // En algunos catálogos la lista de "hermanas" no viene ordenada por
        // temporada (o viene invertida). Todo el recorrido de abajo —buscar la
        // temporada del episodio para tomar su vecina, cruzar de temporada al
        // salir por un extremo— asume orden ascendente; ordenarla aquí evita
        // itinerarios inconexos (p. ej. saltar a la temporada 3 desde la 1).
        seasons = seasons.OrderBy(s => s.Number).ToList();

        // Seasons are scanned in ascending order and loaded lazily, and the first one that
        // contains the episode decides the result; if none contains it, the method falls through
        // to null.
        for (var i = 0; i < seasons.Count; i++)
        {
            var eps = await SeasonEpisodesAsync(seasons[i]).ConfigureAwait(false);
            // Matching is by contentId, and if an id appears twice the first position wins.
            var idx = eps.FindIndex(e => e.ContentId == programId);
            if (idx < 0) continue; // el episodio no es de esta temporada
            // Example: with 10 episodes and step +1, the episode at index 9 gives 10, which is not
            // below 10, so control moves on to crossing seasons.
            if (idx + step >= 0 && idx + step < eps.Count)
            {
                var e = eps[idx + step];
                // The season number comes from the season list and the episode number comes from
                // the parsed episode.
                return new NextEpisode(e.ContentId, e.Name, seasons[i].ContentId, seasons[i].Number, e.Number);
            }
            // Se salió de la temporada por este lado: pasar a la primera temporada
            // con episodios en esa dirección.
            for (var j = i + step; j >= 0 && j < seasons.Count; j += step)
            {
                // Empty seasons, including ones whose fetch failed, are skipped. Example: leaving
                // the last episode of index 1 going forward, with index 2 empty and index 3
                // filled, the result is the first episode of index 3.
                var eps2 = await SeasonEpisodesAsync(seasons[j]).ConfigureAwait(false);
                // Because Episodes sorts by number, going forward lands on the lowest-numbered
                // episode and going backward lands on the highest.
                var edge = step > 0 ? eps2.FirstOrDefault() : eps2.LastOrDefault();
                if (edge is not null) return new NextEpisode(edge.ContentId, edge.Name, seasons[j].ContentId, seasons[j].Number, edge.Number);
            }
            // The episode's own season was found but nothing exists in that direction, so the
            // search stops here without checking the remaining seasons.
            return null;
        }
        return null;

        // The cache is local to one NeighborAsync call and is seeded with the series' own
        // episodes, so that asset is never fetched twice. A failed fetch is cached as an empty
        // list and is not retried within the call.
        async Task<List<Ep>> SeasonEpisodesAsync(Season s)
        {
            if (!cache.TryGetValue(s.ContentId, out var eps))
            {
                var asset = await AssetAsync(catalog, s.ContentId, ct).ConfigureAwait(false);
                cache[s.ContentId] = eps = asset is null ? new List<Ep>() : Episodes(asset);
            }
            return eps;
        }
    }

    /// <summary>
    /// Lista de temporadas de una serie para el selector: el mismo
    /// <c>sameSeasonSeriesList</c> que recorre <see cref="NextEpisodeFinder"/>,
    /// ordenado por número, con la propia temporada del item asegurada
    /// (a veces no aparece en su lista porque es quien abre el asset).
    /// </summary>
    public static async Task<List<SeasonRef>> SeasonsOfAsync(VodCatalog catalog, string seriesId, CancellationToken ct = default)
    {
        // An empty series id yields an empty picker without any request.
        if (seriesId.Length == 0) return new();
        if (External.LaMovieSource.IsLaMoviePlayCode(seriesId))
        {
            // PeliPlay: cada temporada es su propio post.
            var (post, _) = External.LaMovieSource.SplitSeason(seriesId);
            try
            {
                // The season 1 request also reports which seasons exist; when it lists none, a
                // single season 1 is assumed.
                var r = await External.LaMovieSource.EpisodesAsync(post, 1, ct).ConfigureAwait(false);
                var nums = r.Seasons.Count > 0 ? r.Seasons.OrderBy(n => n).ToList() : new List<int> { 1 };
                // Each ref has the form prefix, post, "#", number, which SplitSeason takes apart
                // again in EpisodesOfAsync.
                return nums.Select(n => new SeasonRef($"{External.LaMovieSource.PlayCodePrefix}{post}#{n}", n)).ToList();
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Any non-cancellation failure leaves the picker empty instead of throwing.
                return new();
            }
        }
        if (External.PocketSource.IsPocketPlayCode(seriesId))
        {
            var key = External.PocketSource.KeyIdOf(seriesId);
            try
            {
                // The map is keyed by season number; EpisodesOfAsync later looks seasons up by
                // SeasonRef.Number rather than by the suffix of the code.
                var map = await External.PocketSource.SeasonEpisodesAsync(key, ct).ConfigureAwait(false);
                return map.Keys.OrderBy(n => n)
                    .Select(n => new SeasonRef($"{External.PocketSource.PlayCodePrefix}{key}#{n}", n)).ToList();
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return new();
            }
        }
        // From here on, the season list is built exactly as NeighborAsync builds it, so the picker
        // and the navigation agree on order.
        var asset = await AssetAsync(catalog, seriesId, ct).ConfigureAwait(false);
        if (asset is null) return new();
        var same = asset["sameSeasonSeriesList"] as JsonArray ?? new JsonArray();
        var seasons = same.OfType<JsonObject>()
            .Select(s => new SeasonRef(
                s["contentId"]?.ToString() ?? "",
                int.TryParse(s["seasonNumber"]?.ToString(), out var n) ? n : 0))
            .Where(s => s.ContentId.Length > 0).ToList();
        // The inserted ref gets number 1, and OrderBy is stable, so it stays ahead of any listed
        // season that also has number 1.
        if (seasons.All(s => s.ContentId != seriesId)) seasons.Insert(0, new SeasonRef(seriesId, 1));
        return seasons.OrderBy(s => s.Number).ToList();
    }

    /// <summary>
    /// Episodios de una temporada (<paramref name="season"/>.ContentId es la
    /// propia temporada, no la serie), con su miniatura y su duración, para
    /// CUALQUIER temporada, no solo la que se está viendo.
    /// </summary>
    public static async Task<List<EpisodeItem>> EpisodesOfAsync(VodCatalog catalog, SeasonRef season, CancellationToken ct = default)
    {
        // The source is chosen from the season's own content id, not from a series id.
        if (External.LaMovieSource.IsLaMoviePlayCode(season.ContentId))
        {
            var (post, seasonNum) = External.LaMovieSource.SplitSeason(season.ContentId);
            try
            {
                // When the code has no usable season suffix (0 or less), the ref's Number is
                // requested instead.
                var r = await External.LaMovieSource.EpisodesAsync(post, seasonNum > 0 ? seasonNum : season.Number, ct).ConfigureAwait(false);
                return r.Episodes.Select(e => new EpisodeItem($"{External.LaMovieSource.PlayCodePrefix}{e.Id}", e.Name,
                    season.ContentId, season.Number, e.Number,
                    ParseDurationMs(e.Duration), e.Still)).ToList();
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return new();
            }
        }
        if (External.PocketSource.IsPocketPlayCode(season.ContentId))
        {
            var key = External.PocketSource.KeyIdOf(season.ContentId);
            try
            {
                var map = await External.PocketSource.SeasonEpisodesAsync(key, ct).ConfigureAwait(false);
                // A season number missing from the map gives an empty episode list.
                var eps = map.GetValueOrDefault(season.Number) ?? new List<External.PocketSource.EpRef>();
                // Sin duración en el detalle: 0 por ítem.
                return eps.Select(e => new EpisodeItem($"{External.PocketSource.PlayCodePrefix}{e.Id}",
                    e.Name, season.ContentId, season.Number, e.Number, 0, e.Still)).ToList();
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return new();
            }
        }
        // Here the asset is the season itself, so its posterList and simpleProgramList describe
        // that season.
        var asset = await AssetAsync(catalog, season.ContentId, ct).ConfigureAwait(false);
        if (asset is null) return new();

        var stills = new List<string>();
        var firstPoster = "";
        // Entries of type "stage" become thumbnails in list order, only the first "poster" is
        // remembered, other types are ignored, and entries without a URL are skipped.
        foreach (var p in (asset["posterList"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            var url = p["fileUrl"]?.ToString() ?? "";
            if (url.Length == 0) continue;
            switch (p["fileType"]?.ToString())
            {
                case "stage": stills.Add(url); break;
                case "poster": if (firstPoster.Length == 0) firstPoster = url; break;
            }
        }
        // The poster is used only when the season has no stage images.
        if (stills.Count == 0 && firstPoster.Length > 0) stills.Add(firstPoster);

        // Later entries overwrite earlier ones with the same id; entries without an id land under
        // "", which never matches because Episodes drops empty ids.
        var durations = new Dictionary<string, long>();
        foreach (var p in (asset["simpleProgramList"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            durations[p["contentId"]?.ToString() ?? ""] = ParseDurationMs(p["duration"]?.ToString() ?? "");

        // Thumbnails cycle by position in the sorted list: with 3 stills and 5 episodes, the
        // indices are 0,1,2,0,1. An episode with no duration entry gets 0.
        return Episodes(asset).Select((e, i) => new EpisodeItem(
            e.ContentId, e.Name, season.ContentId, season.Number, e.Number,
            durations.GetValueOrDefault(e.ContentId), stills.Count > 0 ? stills[i % stills.Count] : "")).ToList();
    }

    /// <summary>
    /// Colon-separated parts are read as base-60 digits. For example, "1:02:03" gives
    /// ((1×60)+2)×60+3 = 3723 s, returned as 3,723,000 ms. Unparsable parts are skipped without
    /// shifting, so "1:x:3" gives 63 s, and text with no number at all gives 0.
    /// </summary>
    private static long ParseDurationMs(string s)
    {
        long totalSeconds = 0;
        var any = false;
        foreach (var t in s.Trim().Split(':'))
            if (long.TryParse(t, out var v)) { totalSeconds = totalSeconds * 60 + v; any = true; }
        return any ? totalSeconds * 1000 : 0;
    }

    /// <summary>
    /// Returns the item's "assetData" object, or null when it is missing or is not an object.
    /// </summary>
    private static async Task<JsonObject?> AssetAsync(VodCatalog catalog, string contentId, CancellationToken ct)
    {
        try
        {
            var item = await catalog.GetItemDataAsync(contentId, "2", ct).ConfigureAwait(false);
            return item?["assetData"] as JsonObject;
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { return null; }
    }

    // Pocket TV: el detalle de cada serie lista todas sus temporadas, así que
    // el destino se resuelve con una sola consulta. La vecina del episodio en
    // su temporada o, en el borde, la de la temporada siguiente/anterior.
    private static async Task<NextEpisode?> PocketNeighborAsync(string seriesId, string programId, int step, CancellationToken ct)
    {
        // The program id must also carry the Pocket prefix; stripping that prefix gives the id
        // that is compared with each EpRef.Id.
        if (!External.PocketSource.IsPocketPlayCode(programId)) return null;
        var key = External.PocketSource.KeyIdOf(seriesId);
        var ep = programId[External.PocketSource.PlayCodePrefix.Length..];
        try
        {
            var map = await External.PocketSource.SeasonEpisodesAsync(key, ct).ConfigureAwait(false);
            // A single request returns every season, so crossing seasons needs no further network
            // calls.
            var seasons = map.Keys.OrderBy(n => n).ToList();
            for (var i = 0; i < seasons.Count; i++)
            {
                var eps = map[seasons[i]];
                var idx = eps.FindIndex(e => e.Id == ep);
                if (idx < 0) continue;
                if (idx + step >= 0 && idx + step < eps.Count)
                {
                    var e = eps[idx + step];
                    return new NextEpisode($"{External.PocketSource.PlayCodePrefix}{e.Id}", e.Name,
                        $"{External.PocketSource.PlayCodePrefix}{key}#{seasons[i]}", seasons[i], e.Number);
                }
                // En el borde de la PROPIA temporada se cruza sola a la
                // siguiente/anterior: temporadas vacías se sortean sin red.
                for (var j = i + step; j >= 0 && j < seasons.Count; j += step)
                {
                    var eps2 = map[seasons[j]];
                    var e2 = step > 0 ? eps2.FirstOrDefault() : eps2.LastOrDefault();
                    if (e2 is not null)
                        return new NextEpisode($"{External.PocketSource.PlayCodePrefix}{e2.Id}", e2.Name,
                            $"{External.PocketSource.PlayCodePrefix}{key}#{seasons[j]}", seasons[j], e2.Number);
                }
                // The episode's season was found but no season in that direction has episodes.
                return null;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The failure is logged to the console and the method falls through to null.
            System.Console.WriteLine("[pocket] neighbor: " + ex.Message);
        }
        return null;
    }

    // PeliPlay: cada temporada es su propio post, así que el destino sale de la
    // vecina del episodio en su temporada o, en el borde, de la temporada
    // siguiente/anterior.
    private static async Task<NextEpisode?> LaMovieNeighborAsync(string seriesId, string programId, int step, CancellationToken ct)
    {
        if (!External.LaMovieSource.IsLaMoviePlayCode(programId)) return null;
        var (post, _) = External.LaMovieSource.SplitSeason(seriesId);
        // PostIdOf gives the episode id that is compared with each episode's Id.
        var ep = External.LaMovieSource.PostIdOf(programId);
        try
        {
            // La primera temporada ya trae los episodios y la lista de
            // temporadas; el resto se pide temporada por temporada.
            var first = await External.LaMovieSource.EpisodesAsync(post, 1, ct).ConfigureAwait(false);
            // The same fallback as in SeasonsOfAsync applies: no listed seasons means a single
            // season 1.
            var seasons = first.Seasons.Count > 0 ? first.Seasons.OrderBy(n => n).ToList() : new List<int> { 1 };
            for (var i = 0; i < seasons.Count; i++)
            {
                // Season 1 reuses the first response; every other season is requested as the loop
                // reaches it, until the episode is found.
                var eps = seasons[i] == 1 ? first.Episodes
                    : (await External.LaMovieSource.EpisodesAsync(post, seasons[i], ct).ConfigureAwait(false)).Episodes;
                var idx = eps.ToList().FindIndex(e => e.Id == ep);
                if (idx < 0) continue;
                // This is the same in-season neighbour test as in NeighborAsync, just applied to
                // this source's list.
                if (idx + step >= 0 && idx + step < eps.Count)
                {
                    var e = eps[idx + step];
                    return new NextEpisode($"{External.LaMovieSource.PlayCodePrefix}{e.Id}", e.Name, External.LaMovieSource.PlayCodePrefix + post + "#" + seasons[i], seasons[i], e.Number);
                }
                // En el borde de la PROPIA temporada se cruza solo a la siguiente/
                // anterior: si esa está vacía se sigue con la de más allá en vez
                // de detenerse.
                for (var j = i + step; j >= 0 && j < seasons.Count; j += step)
                {
                    // Each candidate season is requested as the walk reaches it, and seasons
                    // without episodes are passed over.
                    var eps2 = (await External.LaMovieSource.EpisodesAsync(post, seasons[j], ct).ConfigureAwait(false)).Episodes;
                    var e = step > 0 ? eps2.FirstOrDefault() : eps2.LastOrDefault();
                    if (e is not null)
                        return new NextEpisode($"{External.LaMovieSource.PlayCodePrefix}{e.Id}", e.Name, External.LaMovieSource.PlayCodePrefix + post + "#" + seasons[j], seasons[j], e.Number);
                }
                return null;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
        }
        // Errors are dropped silently here, so a failed lookup looks the same as having no
        // neighbour.
        return null;
    }

    /// <summary>
    /// ContentId is the season asset's id; Number is 0 when the source gave no parsable number.
    /// </summary>
    private sealed record Season(string ContentId, int Number);

    /// <summary>
    /// Number is the episode's position within its season, as computed in Episodes.
    /// </summary>
    private sealed record Ep(string ContentId, string Name, int Number);

    /// <summary>
    /// Episodios de un asset de temporada, ordenados por seriesNumber (o por su
    /// posición en la lista si falta o no es mayor que 0).
    /// </summary>
    private static List<Ep> Episodes(JsonObject season)
    {
        // Example: entries with seriesNumber "3", missing and "1" get 3, 2 and 1, so the order is
        // reversed. Entries without an id are dropped only after numbering, so they still count
        // toward positions, and ties keep list order.
        var sp = season["simpleProgramList"] as JsonArray ?? new JsonArray();
        return sp.OfType<JsonObject>()
            .Select((e, i) => new Ep(
                e["contentId"]?.ToString() ?? "",
                e["name"]?.ToString() ?? "",
                int.TryParse(e["seriesNumber"]?.ToString(), out var n) && n > 0 ? n : i + 1))
            .Where(e => e.ContentId.Length > 0)
            .OrderBy(e => e.Number)
            .ToList();
    }
}
