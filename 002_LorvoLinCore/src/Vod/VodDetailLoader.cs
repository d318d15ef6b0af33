/*
 * Turns a content id into a detail record (metadata, poster, seasons, episodes) and separately
 * ranks related titles. Ids carrying an external play-code are matched against the already loaded
 * catalog sections, and for series their seasons and episodes are fetched from the matching
 * external source. Any other id is fetched from the home catalog up to three times and built from
 * its asset JSON. When an asset has no episodes, loading re-enters LoadAsync for a sibling season
 * while keeping the original item and root id. The related list relies only on tag sets and a
 * folded content kind.
 */
using System.Text.Json.Nodes;
using LorvoLin.Core.External;

namespace LorvoLin.Core.Vod;

/// <summary>
/// Builds the canonical <see cref="VodDetailInfo"/> + related list for a title. The single source of
/// truth for the detail view's metadata + similar shelves (shared by the desktop GUI and TUI) so
/// they never drift.
/// </summary>
public static class VodDetailLoader
{
    // lamovie~/pocket~ are their own catalogs with a {source}~{id}[#season] play-code; they are
    // resolved from the external sources rather than from the home catalog's item data.
    public static async Task<VodDetailInfo?> LoadAsync(VodCatalog catalog, string contentId, VodItem? known, string? rootId = null, CancellationToken ct = default)
    {
        if (LaMovieSource.IsLaMoviePlayCode(contentId))
        {
            var season = 1;
            var id = contentId;
            var h = contentId.IndexOf('#');
            // The season suffix is split off only when '#' is past the first character. A missing,
            // non-numeric or below-1 suffix falls back to season 1, e.g. "x#abc" gives id "x" and
            // season 1.
            if (h > 0) { id = contentId[..h]; if (!int.TryParse(contentId[(h + 1)..], out season) || season < 1) season = 1; }
            // A passed-in item wins; otherwise the first match across all sections is used, and an
            // id not present in any loaded section yields null.
            var item = known ?? catalog.Sections.SelectMany(s => s.Items).FirstOrDefault(i => i.ContentId == id);
            if (item is null) { return null; }
            var seasons = new List<VodSeason>(); var episodes = new List<VodEpisode>();
            if (item.IsSeries)
            {
                var (seasonNums, eps) = await LaMovieSource.EpisodesAsync(LaMovieSource.PostIdOf(id), season, ct).ConfigureAwait(false);
                // If the source reports no season numbers, the requested season is listed alone;
                // season ids reuse the id#n form so picking one re-enters this branch.
                var sn = seasonNums.Count > 0 ? seasonNums : new List<int> { season };
                foreach (var n in sn.OrderBy(n => n)) { seasons.Add(new VodSeason($"{id}#{n}", n)); }
                foreach (var ep in eps) { episodes.Add(new VodEpisode("lamovie~" + ep.Id, ep.Name, ep.Number, ep.Duration)); }
            }
            // The external source supplies no extra metadata, so the text fields are left empty
            // and both counters are "0".
            return new VodDetailInfo(item, item.Alias, item.Year, item.Duration, Array.Empty<string>(), "", "", "", "",
                "0", "0",
                "", "", item.PosterUrl, seasons, season, episodes);
        }
        if (PocketSource.IsPocketPlayCode(contentId))
        {
            var season = 1;
            var id = contentId;
            var h = contentId.IndexOf('#');
            if (h > 0) { id = contentId[..h]; if (!int.TryParse(contentId[(h + 1)..], out season) || season < 1) season = 1; }
            var item = known ?? catalog.Sections.SelectMany(s => s.Items).FirstOrDefault(i => i.ContentId == id);
            if (item is null) { return null; }
            var seasons = new List<VodSeason>(); var episodes = new List<VodEpisode>();
            if (item.IsSeries)
            {
                var map = await PocketSource.SeasonEpisodesAsync(PocketSource.KeyIdOf(id), ct).ConfigureAwait(false);
                var sn = map.Keys.OrderBy(n => n).ToList();
                // A requested season missing from the map falls back to the lowest key, e.g. keys
                // {2,3} with season 1 shows season 2's episodes, and ActiveSeason below reports
                // season 2.
                season = sn.Contains(season) ? season : (sn.Count > 0 ? sn[0] : season);
                foreach (var n in sn.Count > 0 ? sn : new List<int> { season }) { seasons.Add(new VodSeason($"{id}#{n}", n)); }
                // These episodes carry no duration, so it is left empty.
                if (map.GetValueOrDefault(season) is { } eps) { foreach (var ep in eps) { episodes.Add(new VodEpisode("pocket~" + ep.Id, ep.Name, ep.Number, "")); } }
            }
            return new VodDetailInfo(item, item.Alias, item.Year, item.Duration, Array.Empty<string>(), "", "", "", "",
                "0", "0",
                "", "", item.PosterUrl, seasons, season, episodes);
        }
        // Delays are 1500 ms after the first try and 3000 ms after the second, with none after the
        // last; cancelling the token ends the wait by throwing.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            var data = await catalog.GetItemDataAsync(contentId, "2", ct).ConfigureAwait(false);
            // The asset object may sit at the top level or nested under "data".
            var ad = data?["assetData"] ?? data?["data"]?["assetData"];
            // rootId defaults to the first requested id, so it stays fixed through the
            // sibling-season reload in FromAssetAsync.
            if (ad is JsonObject a) { return await FromAssetAsync(catalog, a, contentId, known, rootId ?? contentId, ct).ConfigureAwait(false); }
            if (attempt < 2) { await Task.Delay(TimeSpan.FromMilliseconds(1500 * (attempt + 1)), ct).ConfigureAwait(false); }
        }
        return null;
    }

    private static async Task<VodDetailInfo?> FromAssetAsync(VodCatalog catalog, JsonObject a, string assetId, VodItem? known, string rootId, CancellationToken ct)
    {
        // The node is deep-cloned because a JsonNode can have only one parent, and the original
        // already belongs to the fetched tree.
        var merged = catalog.ParseAssets(new JsonArray(a.DeepClone()))
                         .FirstOrDefault();
        // The known item is kept only if it has a poster; otherwise the parsed item, then the
        // known one, then a bare item holding just the asset name.
        var item = known is not null && known.PosterUrl.Length > 0 ? known : merged ?? known
                   ?? new VodItem(assetId, Str(a, "name"), "", "", "", "", "", "", "", "", 0, 0, "", "", "");

        var year = Str(a, "releaseTime");
        // Keeps only digits from the first four characters, e.g. "2019-05-01" becomes "2019"; an
        // empty result keeps the item's existing year.
        year = new string(year.Take(4).Where(char.IsDigit).ToArray());
        // Each field is overridden only when the asset value is non-empty, so the earlier item
        // data survives blanks.
        item = item with { Year = year.Length > 0 ? year : item.Year, Description = Str(a, "description").Length > 0 ? Str(a, "description") : item.Description,
                                      Score = merged?.Score is { Length: > 0 } mergedScore ? mergedScore : item.Score, Alias = Str(a, "alias").Length > 0 ? Str(a, "alias") : item.Alias, ProgramType = Str(a, "programType").Length > 0 ? Str(a, "programType") : item.ProgramType, };
        var poster = ""; var stage = "";
        // The first "stage" image and the first "poster" image are recorded; the stage image is
        // preferred later, then the poster, then the item's own URL.
        foreach (var n in a["posterList"] as JsonArray ?? new JsonArray()) {
            var u = n?["fileUrl"]?.ToString() ?? "";
            if (u.Length != 0) { if ((n?["fileType"]?.ToString() ?? "") == "stage" && stage.Length == 0) { stage = u; } if ((n?["fileType"]?.ToString() ?? "") == "poster" && poster.Length == 0) { poster = u; } }
        }
        // Entries without a contentId are dropped, and an unparsable season number becomes 0.
        var seasons = (a["sameSeasonSeriesList"] as JsonArray ?? new JsonArray())
            .OfType<JsonObject>().Select(s => { int.TryParse(s["seasonNumber"]?.ToString(), out var n); return new VodSeason(Str(s, "contentId"), n); })
            .Where(s => s.ContentId.Length > 0).ToList();
        var self = seasons.FirstOrDefault(s => s.ContentId == assetId);
        // The asset is added as season 1 only on the root call, so a sibling season reached by the
        // reload below is not inserted again.
        if (self is null && assetId == rootId) { seasons.Insert(0, new VodSeason(assetId, 1)); }
        var selfSeason = self?.Number ?? 1;
        var episodes = (a["simpleProgramList"] as JsonArray ?? new JsonArray())
            .OfType<JsonObject>().Select((e, i) => { int.TryParse(e["seriesNumber"]?.ToString(), out var n); return new VodEpisode(Str(e, "contentId"), Str(e, "name"), n > 0 ? n : i + 1, Str(e, "duration")); })
            .Where(e => e.ContentId.Length > 0).OrderBy(e => e.Number).ToList();
        // With no episodes, the root call loads the first other season's detail instead, and its
        // item is replaced with this one; that sibling does not reload another in turn.
        if (episodes.Count == 0 && assetId == rootId) { var other = seasons.FirstOrDefault(s => s.ContentId != assetId); if (other is not null) { var alt = await LoadAsync(catalog, other.ContentId, item, rootId, ct).ConfigureAwait(false); if (alt is not null) { return alt with { Item = item }; } } }

        // Year here is the raw release time, keywords are kept only when they start with "tt", and
        // the cast is cut to six names.
        return new VodDetailInfo(
            item,
            OriginalTitle: Str(a, "alias"),
            ReleaseDate: Str(a, "releaseTime"),
            Duration: Str(a, "duration"),
            Countries: Split(Str(a, "originalCountry")).Select(FilterLabels.Country).ToList(),
            Language: Str(a, "language"),
            Audio: string.Join(", ", Split(Str(a, "audioInfo")).Select(LangLabel)),
            Subtitles: string.Join(", ", Split(Str(a, "subsInfo")).Select(LangLabel)),
            ImdbId: Str(a, "keyWords").StartsWith("tt", StringComparison.Ordinal) ? Str(a, "keyWords") : "",
            SubscribeNum: Str(a, "subscribeNum"),
            LoveCount: Str(a, "loveCount"),
            Director: string.Join(", ", Split(Str(a, "director"))),
            Cast: string.Join(", ", Split(Str(a, "actorDisplay")).Take(6)),
            BackdropUrl: stage.Length > 0 ? stage : (poster.Length > 0 ? poster : item.PosterUrl),
            Seasons: seasons.OrderBy(s => s.Number).ToList(),
            ActiveSeason: selfSeason,
            Episodes: episodes);
    }

    // Rank every other title by how many Tags it shares with the opened one (highest overlap first). Same
    // media kind as a prerequisite; tag-sparse sources (external aggregates) then just rank by overlap,
    // which is fine. Falls back to nothing if the title carries no tags (no relative genre to compare).
    public static IReadOnlyList<VodItem> RelatedByGenre(IEnumerable<VodItem> all, VodItem me)
    {
        var mine = Tags(me);
        // Without tags there is nothing to compare, so the list is empty.
        if (mine.Count == 0) { return Array.Empty<VodItem>(); }
        // The kind filter passes when either kind is unknown. Example: tags "Drama, Crime" against
        // "crime,comedy" give an overlap of 1. Ties are ordered by invariant-culture score, where
        // unparsable scores count as 0, and only the top 30 are kept.
        return all.Where(v => v.ContentId != me.ContentId).Where(v => ContentKind(me) is null || ContentKind(v) is null || ContentKind(v) == ContentKind(me)).DistinctBy(v => v.ContentId)
                             .Select(v => (Item: v, Overlap: Tags(v).Intersect(mine).Count()))
                             .Where(x => x.Overlap > 0)
                             .OrderByDescending(x => x.Overlap)
                             .ThenByDescending(x => double.TryParse(x.Item.Score, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var s) ? s : 0)
                             .Take(30).Select(x => x.Item).ToList();
    }

    // Row label for a subtitle/audio language tag (ISO-639-2/3).
    private static string LangLabel(string tag) => (tag.Length >= 3 ? tag[..3] : tag).ToLowerInvariant() switch { "spa" or "es" => "Español", "eng" or "en" => "Inglés", "por" or "pt" => "Portugués", _ => tag };

    /// <summary>
    /// Trims each piece and drops blanks, so "a, ,b" yields "a" and "b".
    /// </summary>
    private static IEnumerable<string> Split(string s) => s.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0);
    /// <summary>
    /// A missing or null key gives "" rather than null, which keeps the Length checks above safe.
    /// </summary>
    private static string Str(JsonObject o, string k) => o[k]?.ToString() ?? "";

    /// <summary>
    /// Tags are trimmed and lowercased, so overlap ignores case and spacing.
    /// </summary>
    internal static HashSet<string> Tags(VodItem v) => v.Tags.Split(',').Select(t => t.Trim().ToLowerInvariant()).Where(t => t.Length > 0).ToHashSet();

    // Source's own content-type field (xhealthcast: movie/teleplay, numeric on one legacy node; external:
    // movie/series) folded to one key, so external 'Related' doesn't offer a series for a film.
    internal static string? ContentKind(VodItem v) => v.ContentType.ToLowerInvariant() switch { "movie" or "1" => "movie", "teleplay" or "series" or "0" => "series", _ => null };
}
