/*
 * Gives a TV app an extra catalogue source by calling the site's JSON API and scraping its player
 * pages, and lets that catalogue be compared with the main one. HeroAsync and EpisodesAsync read
 * listings, while ResolveAsync turns a post id into a stream. ResolveAsync fetches the embed list,
 * downloads one embed page, runs UnpackEval on it and hands the result to ExtractStream for the
 * HLS URL and subtitle tracks. TitlePart, YearsMatch, Index and IsDuplicate form the
 * title-plus-year matching used to drop duplicates. IsAnime and IsKids classify items by their
 * tags. All requests share one static HttpClient, and episode lists share a static cache keyed by
 * post id and season.
 */
using System.Net.Http;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using LorvoLin.Core.Vod;

namespace LorvoLin.Core.External;

/// <summary>
/// Fuente LaMovie (lamovie.org) como proveedor adicional. Dos pasos: la API WordPress
/// devuelve los embeds del post (server + url); el embed del reproductor (p.ej. vimeos.net)
/// sirve un eval(function(p,a,c,k,e,d)) que se desempaqueta en cliente y del que se extrae
/// pl.setup con el stream HLS y las pistas de subtítulos. La deduplicación con el catálogo
/// principal va por título+año.
/// </summary>
public static class LaMovieSource
{
    /// <summary>
    /// Content ids that start with this prefix are routed to this source. PostIdOf strips the
    /// prefix, and SplitSeason accepts ids with or without it.
    /// </summary>
    public const string PlayCodePrefix = "lamovie~";

    // UA de navegador móvil para las peticiones al sitio y a sus reproductores.
    public const string UserAgent =
        "Mozilla/5.0 (Linux; Android 13) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/126.0 Mobile Safari/537.36";

    private static readonly string Api = Hosts.Url("https://lamovie.org/wp-api/v1");

    /// <summary>
    /// One client is reused by every request, so each call carries the mobile User-Agent and the
    /// 30-second timeout.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(30),
        DefaultRequestHeaders = { { "User-Agent", UserAgent } }
    };

    // eval(function(p,a,c,k,e,d){...}('payload',radix,count,'dict'.split('|')...
    // El payload va entre comillas simples escapadas (\') y puede llevar comas, así que se
    // captura hasta el cierre ',<radix>,<count>,' y se parte en el último separador.
    private static readonly Regex Packer = new(@"eval\(function\(p,a,c,k,e,d\)\{.*?\}\('((?:\\'|[^'])*)',(\d+),(\d+),'((?:\\'|[^'])*)'\.split\('\|'\)", RegexOptions.Singleline);
    /// <summary>
    /// Only the first double-quoted http(s) URL containing .m3u8 that follows a file key is used,
    /// and group 1 holds that URL.
    /// </summary>
    private static readonly Regex StreamFile = new("file\\s*:\\s*\"(https?://[^\"]+\\.m3u8[^\"]*)\"");
    /// <summary>
    /// Matches only track objects whose quoted file URL comes first and is followed by label. Group
    /// 1 holds the .vtt URL and group 2 the label text.
    /// </summary>
    private static readonly Regex Track = new("\\{\\s*file\\s*:\\s*\"(https?://[^\"]+\\.vtt[^\"]*)\"\\s*,\\s*label\\s*:\\s*\"([^\"]*)\"");

    /// <summary>
    /// Language holds the player's label text exactly as found, not a language code.
    /// </summary>
    public sealed record Playable(string Hls, IReadOnlyList<(string Language, string Url)> Subtitles);

    /// <summary>
    /// Duration is either "h:mm:00" or empty, and Still is empty when the episode has no image.
    /// </summary>
    public sealed record EpisodeRef(string Id, string Name, int Number, string Duration, string Still = "");

    public sealed record HeroRef(string Id, string Title, string OriginalTitle, string Overview, string Year, string Rating, string Backdrop);

    /// <summary>
    /// The comparison is ordinal and case-sensitive.
    /// </summary>
    public static bool IsLaMoviePlayCode(string contentId) =>
        contentId.StartsWith(PlayCodePrefix, StringComparison.Ordinal);

    /// <summary>
    /// Callers must check IsLaMoviePlayCode first, because a string shorter than the prefix makes
    /// the range throw.
    /// </summary>
    public static string PostIdOf(string contentId) => contentId[PlayCodePrefix.Length..];

    /// <summary>Destacados del slider de portada.</summary>
    public static async Task<List<HeroRef>> HeroAsync(int limit = 10, CancellationToken ct = default)
    {
        // Only the first page is requested, and limit goes straight into postsPerPage.
        var response = await Http.GetStringAsync(
            $"{Api}/sliders?page=1&postType=any&postsPerPage={limit}", ct).ConfigureAwait(false);
        var heroes = new List<HeroRef>();
        // A missing data or posts node yields an empty list, but a body that is not valid JSON
        // still throws from Parse.
        foreach (var post in JsonNode.Parse(response)?["data"]?["posts"] as JsonArray ?? [])
        {
            if (post is not JsonObject p) continue;
            var id = p["_id"]?.ToString() ?? "";
            // Posts without _id are skipped because the id is what ResolveAsync later needs.
            if (id.Length == 0) continue;
            var backdrop = p["images"]?["backdrop"]?.ToString() ?? "";
            // The year is made of the first four digits anywhere in the date, so "2023-05-12"
            // becomes "2023" and a date with no digits becomes "".
            var year = new string((p["release_date"]?.ToString() ?? "").Where(char.IsDigit).Take(4).ToArray());
            heroes.Add(new HeroRef(
                id, p["title"]?.ToString() ?? "", p["original_title"]?.ToString() ?? "",
                p["overview"]?.ToString() ?? "", year, p["rating"]?.ToString() ?? "",
                backdrop.Length > 0 ? Hosts.Url("https://lamovie.org/wp-content/uploads" + backdrop) : ""));
        }
        return heroes;
    }

    /// <summary>Título comparable: sin acentos, paréntesis, puntuación ni artículo inicial.</summary>
    public static string TitlePart(string name)
    {
        // Folding comes first so that "Él" and "el" compare equal and the article check sees
        // lowercase text.
        var s = FoldAccents(name);
        var sb = new System.Text.StringBuilder(s.Length);
        int i = 0;
        while (i < s.Length)
        {
            var c = s[i];
            // Example: "The Batman (2022): Part II" folds to "the batman (2022): part ii", and the
            // loop yields "the batman part ii". The article step then leaves "batman part ii".
            if (char.IsLetterOrDigit(c))
            {
                sb.Append(c);
                i++;
            }
            else if (c == '(')
            {
                while (i < s.Length && s[i] != ')') i++;
                i++;
            }
            else
            {
                // A run of separators becomes a single space, and none is added at the start.
                if (sb.Length > 0 && sb[^1] != ' ') sb.Append(' ');
                i++;
            }
        }
        var title = sb.ToString().Trim();
        // At most one article is removed, and only when more text follows it, so a title that is
        // just "the" stays as it is.
        foreach (var article in Articles)
        {
            if (title.StartsWith(article + " ", StringComparison.Ordinal))
            {
                title = title[(article.Length + 1)..];
                break;
            }
        }
        return title;
    }

    /// <summary>Minúsculas y sin diacríticos.</summary>
    private static string FoldAccents(string s)
    {
        // FormD splits a letter like "ñ" into a base letter plus a combining mark. The mark is
        // then dropped, leaving "n".
        var d = s.ToLowerInvariant().Normalize(System.Text.NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder(d.Length);
        foreach (var c in d)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
                continue;
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Tags are a comma-separated string, and entries are trimmed with empty ones dropped.
    /// </summary>
    private static IEnumerable<string> TagsOf(VodItem i) =>
        i.Tags.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

    /// <summary>Anime por etiqueta o por título reconocible.</summary>
    public static bool IsAnime(VodItem i) =>
        TagsOf(i).Contains("Anime")
        || AnimeTitle.IsMatch(i.Name);

    /// <summary>Infantil por etiquetas, salvo que lleve alguna de temática adulta.</summary>
    public static bool IsKids(VodItem i)
    {
        // An adult tag always wins, so "Animación,Terror" is not kids content.
        var tags = TagsOf(i).ToHashSet();
        if (tags.Overlaps(AdultTags)) return false;
        return tags.Contains("Kids") || tags.Contains("Familia") || tags.Contains("Animación");
    }

    // Anime que la plataforma mezcla en Terror/General/sin tag: se reconoce por el título.
    private static readonly Regex AnimeTitle = new(
        @"\b(anime|naruto|one piece|dragon ball|shingeki|attack on titan|kimetsu|demon slayer|jujutsu kaisen|bleach|sailor moon|gundam|evangelion|pokemon|digimon|one punch|my hero academia|boku no|fairy tail|sword art|death note|fullmetal|hunter x|slam dunk|saint seiya|tsubasa|ranma|inuyasha|yu-?gi-?oh|haikyuu|chainsaw man|spy x family|frieren|solo leveling|baki|jojo|city hunter|kimi to boku|suzume|weathering with you|your name|akira|ghost in the shell|princess mononoke|howl|spirited away|totoro|kiki|ponyo|arrietty|castle in the sky)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Comparison is exact, so only the entity-encoded form "&amp;amp;" matches that tag.
    /// </summary>
    private static readonly HashSet<string> AdultTags = new()
    {
        "Terror", "Crimen", "Bélica", "Suspense", "Guerra", "War &amp; Politics", "Misterio", "Drama"
    };

    /// <summary>Duplicado por título+año. Año cerca, no igual: se admite un año de diferencia
    /// y, si falta alguno de los dos, basta con el título.</summary>
    public static bool IsDuplicate(string name, string year, Dictionary<string, List<string>> primaryIndex) =>
        primaryIndex.TryGetValue(TitlePart(name), out var years) && years.Any(y => YearsMatch(y, year));

    /// <summary>
    /// A missing or unparsable year on either side counts as a match. "2019" and "2020" match, but
    /// "2018" and "2020" do not.
    /// </summary>
    public static bool YearsMatch(string a, string b)
    {
        var (ya, yb) = (YearOf(a), YearOf(b));
        return ya is null || yb is null || Math.Abs(ya.Value - yb.Value) <= 1;
    }

    /// <summary>
    /// Digits are gathered from the whole string, so "c. 1999" gives 1999 and a string with no
    /// digits gives null.
    /// </summary>
    private static int? YearOf(string s) =>
        int.TryParse(new string(s.Where(char.IsDigit).Take(4).ToArray()), out var y) ? y : null;

    // Variantes finales que no forman parte del título en la misma colección.
    private static readonly Regex SeasonSuffix = new(@"\s(t|temporada|season)\s?\d{1,2}$", RegexOptions.Compiled);

    // Artículos iniciales que se quitan al comparar títulos.
    private static readonly HashSet<string> Articles = new() { "the", "el", "la", "los", "las", "un", "una", "lo" };

    /// <summary>Índice título→años sobre LaMovie. Incluye la clave sin sufijo de temporada
    /// para que las series con temporadas desglosadas en entradas separadas casen igual.</summary>
    public static Dictionary<string, List<string>> Index(IEnumerable<VodItem> items)
    {
        // Each key maps to every year seen for it, duplicates included.
        var index = new Dictionary<string, List<string>>();
        void Add(string key, string year)
        {
            if (!index.TryGetValue(key, out var years)) index[key] = years = [];
            years.Add(year);
        }
        foreach (var i in items)
        {
            var key = TitlePart(i.Name);
            Add(key, i.Year);
            // The suffix regex runs on TitlePart output, which is lowercase with single spaces, so
            // "breaking bad temporada 2" also indexes "breaking bad". That extra key gets an empty
            // year, so YearsMatch accepts it for any year.
            var bare = SeasonSuffix.Replace(key, "");
            // The comparison prevents a second insertion when there is no suffix, and an empty
            // bare key is never added.
            if (bare != key && bare.Length > 0) Add(bare, "");
        }
        return index;
    }

    public sealed record SeasonEpisodes(IReadOnlyList<int> Seasons, IReadOnlyList<EpisodeRef> Episodes);

    // Cada temporada es una petición aparte: se guarda 30 minutos por serie y temporada.
    private static readonly Dictionary<string, (SeasonEpisodes, DateTime)> EpisodesCache = new();

    /// <summary>
    /// "lamovie~123#2" gives ("123", 2), while "123" and "123#x" both give season 0.
    /// </summary>
    public static (string PostId, int Season) SplitSeason(string contentId)
    {
        var raw = IsLaMoviePlayCode(contentId) ? PostIdOf(contentId) : contentId;
        var hash = raw.IndexOf('#');
        return hash < 0 ? (raw, 0) : (raw[..hash], int.TryParse(raw[(hash + 1)..], out var n) ? n : 0);
    }

    /// <summary>Temporadas y episodios de una serie en LaMovie, con caché de 30 minutos.</summary>
    public static async Task<SeasonEpisodes> EpisodesAsync(
        string seriesPostId, int season, CancellationToken ct = default)
    {
        // The key uses the same "post#season" shape that SplitSeason parses.
        var key = $"{seriesPostId}#{season}";
        // The lock protects the static dictionary from concurrent callers and is released before
        // the await. Two simultaneous misses both fetch, and the later write wins.
        lock (EpisodesCache)
            if (EpisodesCache.TryGetValue(key, out var hit) &&
                DateTime.UtcNow - hit.Item2 < TimeSpan.FromMinutes(30))
                return hit.Item1;

        // If the fetch throws, the exception propagates and nothing is cached.
        var result = await FetchEpisodesAsync(seriesPostId, season, ct).ConfigureAwait(false);
        // Una respuesta vacía (fallo transitorio) no se cachea: reintentarla es gratis.
        if (result.Episodes.Count > 0)
            lock (EpisodesCache) EpisodesCache[key] = (result, DateTime.UtcNow);
        return result;
    }

    private static async Task<SeasonEpisodes> FetchEpisodesAsync(string seriesPostId, int season, CancellationToken ct)
    {
        // Only the first page of up to 200 episodes is requested, and season 0 is sent as-is.
        var response = await Http.GetStringAsync(
            $"{Api}/single/episodes/list?_id={seriesPostId}&season={season}&page=1&postsPerPage=200",
            ct).ConfigureAwait(false);
        var data = JsonNode.Parse(response)?["data"];

        var seasons = new List<int>();
        // ToString lets seasons parse whether the API sends them as numbers or as strings.
        foreach (var s in data?["seasons"] as JsonArray ?? [])
            if (int.TryParse(s?.ToString(), out var n)) seasons.Add(n);

        var episodes = new List<EpisodeRef>();
        foreach (var post in data?["posts"] as JsonArray ?? [])
        {
            if (post is not JsonObject ep) continue;
            var id = ep["_id"]?.ToString() ?? "";
            if (id.Length == 0) continue;
            // A missing or bad runtime leaves minutes at 0, which produces an empty duration.
            int.TryParse(ep["runtime"]?.ToString(), out var minutes);
            // Without a positive episode_number, the episode is numbered by its position among the
            // kept episodes, so the third kept one becomes 3.
            var number = int.TryParse(ep["episode_number"]?.ToString(), out var n) && n > 0 ? n : episodes.Count + 1;
            var still = ep["still_path"]?.ToString() ?? "";
            episodes.Add(new EpisodeRef(
                id, ep["title"]?.ToString() ?? "", number,
                minutes > 0 ? $"{minutes / 60}:{minutes % 60:00}:00" : "",
                still.StartsWith('/') ? Hosts.Url($"https://image.tmdb.org/t/p/w300{still}") : ""));
        }
        return new SeasonEpisodes(seasons, episodes);
    }

    // Primero el servidor "LaMovie"; si no está, el primer embed de vimeos.
    public static async Task<Playable> ResolveAsync(string postId, CancellationToken ct = default)
    {
        var player = await Http.GetStringAsync($"{Api}/player?postId={postId}&demo=0", ct).ConfigureAwait(false);
        var embeds = new List<(string Server, string Url)>();
        foreach (var e in JsonNode.Parse(player)?["data"]?["embeds"] as JsonArray ?? [])
            if (e is JsonObject o)
                embeds.Add((o["server"]?.ToString() ?? "", o["url"]?.ToString() ?? ""));

        // When nothing matches, FirstOrDefault on a tuple yields a default whose Url is null,
        // which is why the next lines test IsNullOrEmpty.
        var embed = embeds.FirstOrDefault(e => e.Server.Equals("LaMovie", StringComparison.OrdinalIgnoreCase)).Url;
        if (string.IsNullOrEmpty(embed)) embed = embeds.FirstOrDefault(e => e.Url.Contains("vimeos.")).Url;
        if (string.IsNullOrEmpty(embed)) throw new InvalidDataException("LaMovie: sin embed de reproducción");

        var page = await Http.GetStringAsync(embed, ct).ConfigureAwait(false);
        // When no packed script is found, UnpackEval returns "" and ExtractStream returns null, so
        // both a missing script and a missing m3u8 end in the same exception.
        return ExtractStream(UnpackEval(page)) ?? throw new InvalidDataException("LaMovie: stream no encontrado");
    }

    /// <summary>Desempaqueta eval(function(p,a,c,k,e,d){...}('payload',radix,count,'dict'.split('|')))
    /// según la rutina estándar: por cada token alfanumérico se sustituye por dict[valor base radix]
    /// solo si la entrada no está vacía. Devuelve "" si el eval no está presente.</summary>
    public static string UnpackEval(string html)
    {
        var match = Packer.Match(html);
        if (!match.Success) return "";
        // Escaped quotes are restored because the captured payload keeps the \' form.
        var payload = match.Groups[1].Value.Replace("\\'", "'");
        if (!int.TryParse(match.Groups[2].Value, out var radix)) return "";
        // An empty dictionary entry means the token is kept literally, as handled below.
        var dict = match.Groups[4].Value.Split('|');

        var sb = new System.Text.StringBuilder(payload.Length);
        int i = 0;
        while (i < payload.Length)
        {
            var c = payload[i];
            // A token starts only after a non-alphanumeric character, so its inner characters are
            // never read as separate tokens. Characters such as '_' and '$' split tokens.
            if (char.IsLetterOrDigit(c) && (i == 0 || !char.IsLetterOrDigit(payload[i - 1])))
            {
                int end = i; while (end < payload.Length && char.IsLetterOrDigit(payload[end])) end++;
                var token = payload[i..end];
                var value = DigitValue(token, radix);
                // Example: with radix 62, the token "1A" is 1*62+36=98 and becomes dict[98] when
                // that entry is non-empty. Otherwise the original text is copied.
                if (value >= 0 && value < dict.Length && dict[value].Length > 0)
                    sb.Append(dict[value]);
                else
                    sb.Append(payload, i, end - i);
                i = end;
            }
            else
            {
                sb.Append(c);
                i++;
            }
        }
        return sb.ToString();
    }

    /// <summary>pl.setup({file:"…m3u8", duration:…, ..., tracks:[{file:"…vtt",label:"…"}, …]})</summary>
    public static Playable? ExtractStream(string decoded)
    {
        // Only the first m3u8 match is used.
        var hls = StreamFile.Match(decoded);
        if (!hls.Success) return null;
        // Tracks keep page order, and each tuple is (label, url) to fit Playable's (Language,
        // Url).
        var subs = Track.Matches(decoded).Select(m => (m.Groups[2].Value, m.Groups[1].Value)).ToList();
        return new Playable(hls.Groups[1].Value, subs);
    }

    /// <summary>JS parseInt(token, radix): la rutina de desempaquetado puede recibir radix
    /// superior a 36 (p.ej. 62), y ahí los dígitos también consumen letras mayúsculas.
    /// -1 si el token no es valor base-radix válido; utiliza long y cota de 1M para no
    /// desbordar con tokens largos.</summary>
    private static long DigitValue(string token, int radix)
    {
        long value = 0;
        foreach (var c in token)
        {
            // Digits map as 0-9 to 0-9, a-z to 10-35 and A-Z to 36-61. Any other character,
            // including non-ASCII letters that IsLetterOrDigit accepted, is invalid.
            int d = c switch
            {
                >= '0' and <= '9' => c - '0',
                >= 'a' and <= 'z' => c - 'a' + 10,
                >= 'A' and <= 'Z' => c - 'A' + 36,
                _ => -1
            };
            // A digit at or above the radix makes the whole token invalid, so with radix 10 the
            // token "a1" is copied unchanged.
            if (d < 0 || d >= radix) return -1;
            value = value * radix + d;
            // Values over 1,000,000 return -1 long before a long could overflow, and the caller
            // then copies the token unchanged.
            if (value > 1_000_000) return -1;
        }
        return value;
    }
}
