// Sustituto del catálogo VOD del portal (métodos v3/…, v4/getItemData, getNextColumns): lo calcula todo
// sobre stubs/data/portal_catalog.json (árbol de columnas, títulos con sus columnas y temporadas, filas
// curadas y recomendados). Cada temporada de una serie es su propio asset; los episodios se numeran
// a partir del id de la temporada. Los pósters apuntan a este mismo servidor.
using System.Globalization;
using System.Text.Json.Nodes;

namespace LorvoLin.Stubs;

public static class PortalCatalog
{
    private static readonly Lazy<JsonObject> Db = new(() =>
        (JsonObject)JsonNode.Parse(File.ReadAllText(StubServer.Data("portal_catalog.json")))!);

    /// <summary>Los títulos de portal_catalog.json (también los reproduce PortalPlayback).</summary>
    public static IEnumerable<JsonObject> Titles => Db.Value["titles"]!.AsArray().OfType<JsonObject>();

    /// <summary>Datos del método, o null si no es un método del catálogo (o el título no existe).</summary>
    public static JsonObject? Handle(string method, JsonObject body, HttpRequest request) => method switch
    {
        "v3/getColumnContents" => Columns(body),
        "v3/filterByContent" => Filter(body, request),
        "v3/filterGenre" => Headers(),
        "v3/getShelveData" => Shelf(body, request),
        "v3/getRecommends" => Recommends(body),
        "v4/getItemData" => ItemData(body, request),
        "getNextColumns" => NextColumns(request),
        "v3/searchByName" => Search(body, request),
        _ => null,
    };

    /// <summary>Hijas de la columna pedida (0 = raíz), paginadas.</summary>
    private static JsonObject Columns(JsonObject body)
    {
        var col = FindColumn(Db.Value["columns"]!.AsObject(), Int(body["columnId"]));
        var kids = (col?["children"] as JsonArray ?? []).OfType<JsonObject>()
            .Select(c => (JsonNode)new JsonObject { ["id"] = (int)c["id"]!, ["name"] = (string?)c["name"], ["code"] = (string?)c["code"] });
        return new JsonObject { ["childColumnList"] = Page(kids, body) };
    }

    private static JsonObject? FindColumn(JsonObject col, int id) => (int)col["id"]! == id ? col
        : (col["children"] as JsonArray ?? []).OfType<JsonObject>().Select(c => FindColumn(c, id)).FirstOrDefault(c => c != null);

    /// <summary>Títulos de la columna filtrados por género, año y país de origen; orden del portal (id descendente).</summary>
    private static JsonObject Filter(JsonObject body, HttpRequest request)
    {
        string tag = Str(body["tags"]), year = Str(body["year"]), country = Str(body["originalCountry"]);
        var hits = InColumn(Int(body["columnId"]))
            .Where(t => tag.Length == 0 || HasToken(t["tags"], tag))
            .Where(t => year.Length == 0 || Str(t["releaseTime"]).StartsWith(year, StringComparison.Ordinal))
            .Where(t => country.Length == 0 || HasToken(t["originalCountry"], country))
            .ToList();
        return new JsonObject { ["assetList"] = Page(hits.Select(t => Asset(t, request)), body), ["totalSize"] = hits.Count };
    }

    /// <summary>Cabeceras de filtro: géneros, países y años que hay en el catálogo.</summary>
    private static JsonObject Headers()
    {
        JsonArray Distinct(IEnumerable<string> values) =>
            new([.. values.Where(v => v.Length > 0).Distinct().Order(StringComparer.Ordinal).Select(v => (JsonNode)v)]);
        return new JsonObject
        {
            ["tags"] = Distinct(Titles.SelectMany(t => Tokens(t["tags"]))),
            ["originalCountry"] = Distinct(Titles.SelectMany(t => Tokens(t["originalCountry"]))),
            ["year"] = Distinct(Titles.Select(t => Str(t["releaseTime"]).PadRight(4)[..4].Trim())),
        };
    }

    /// <summary>Estante de adultos: su página y el total del estante.</summary>
    private static JsonObject Shelf(JsonObject body, HttpRequest request)
    {
        var hits = InColumn(Int(body["columnId"])).ToList();
        return new JsonObject { ["assetList"] = Page(hits.Select(t => Asset(t, request)), body), ["assetListTotalSize"] = hits.Count };
    }

    /// <summary>Una fila por código pedido que exista, con los ids de sus títulos.</summary>
    private static JsonObject Recommends(JsonObject body)
    {
        var codes = Db.Value["recommends"]!.AsObject();
        var rows = (body["recommendCodeArr"] as JsonArray ?? []).Select(c => Str(c))
            .Where(codes.ContainsKey)
            .Select(c => (JsonNode)new JsonObject
            {
                ["recommendCode"] = c,
                ["contentList"] = new JsonArray([.. codes[c]!.AsArray().Select(id => (JsonNode)new JsonObject { ["contentId"] = Str(id) })]),
            });
        return new JsonObject { ["recommendList"] = new JsonArray([.. rows]) };
    }

    /// <summary>
    /// Ficha de un asset. El type elige qué se acepta: "0" solo series, "1" solo películas,
    /// "2" cualquiera; con otro type, o un id que no existe, no hay ficha (el portal responde error).
    /// </summary>
    private static JsonObject? ItemData(JsonObject body, HttpRequest request)
    {
        var id = Str(body["contentId"]);
        var title = Titles.FirstOrDefault(t => Str(t["contentId"]) == id || SeasonIds(t).Contains(id));
        if (title == null) return null;
        bool series = Str(title["programType"]) == "teleplay";
        var ok = Str(body["type"]) switch { "0" => series, "1" => !series, "2" => true, _ => false };
        return ok ? new JsonObject { ["assetData"] = Asset(title, request, id, detail: true) } : null;
    }

    /// <summary>Filas curadas con sus assets.</summary>
    private static JsonObject NextColumns(HttpRequest request) => new()
    {
        ["recommendList"] = new JsonArray([.. Db.Value["curated"]!.AsArray().OfType<JsonObject>().Select(r => (JsonNode)new JsonObject
        {
            ["name"] = Str(r["name"]),
            ["assetList"] = new JsonArray([.. r["ids"]!.AsArray().Select(id => ById(Str(id), request)).OfType<JsonNode>()]),
        })]),
    };

    /// <summary>Búsqueda por nombre o alias dentro de la columna (0 = todo), paginada y agrupada por tipo.</summary>
    private static JsonObject Search(JsonObject body, HttpRequest request)
    {
        var q = Str(body["value"]).Trim();
        var hits = InColumn(Int(body["columnId"]))
            .Where(t => q.Length > 0 && (Str(t["name"]).Contains(q, StringComparison.OrdinalIgnoreCase)
                                          || Str(t["alias"]).Contains(q, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        var groups = Paged(hits.Select(t => Asset(t, request)), body)
            .GroupBy(a => Str(a["programType"] ?? a["contentType"]))
            .Select(g => (JsonNode)new JsonObject { ["name"] = g.Key, ["itemList"] = new JsonArray([.. g.Select(a => (JsonNode)a)]) });
        return new JsonObject { ["searchItemList"] = new JsonArray([.. groups]), ["totalSize"] = hits.Count };
    }

    /// <summary>Títulos de una columna (0 = todos) en el orden del portal: id descendente.</summary>
    private static IEnumerable<JsonObject> InColumn(int columnId) => Titles
        .Where(t => columnId == 0 || t["columns"]!.AsArray().Any(c => (int)c! == columnId))
        .OrderByDescending(t => Str(t["contentId"]), StringComparer.Ordinal);

    /// <summary>Asset por id: un título o una de sus temporadas.</summary>
    private static JsonObject? ById(string id, HttpRequest request) =>
        Titles.FirstOrDefault(t => Str(t["contentId"]) == id || SeasonIds(t).Contains(id)) is { } t ? Asset(t, request, id) : null;

    private static List<string> SeasonIds(JsonObject t) => (t["seasons"] as JsonObject)?.Select(kv => kv.Key).ToList() ?? [];

    /// <summary>
    /// Asset del portal para el título (o su temporada <paramref name="id"/>): sus campos del archivo
    /// más contentId y posterList; la ficha suma las temporadas hermanas y los episodios.
    /// </summary>
    private static JsonObject Asset(JsonObject t, HttpRequest request, string? id = null, bool detail = false)
    {
        id ??= Str(t["contentId"]);
        var a = new JsonObject();
        foreach (var (k, v) in t)
            if (k is not ("columns" or "seasons")) a[k] = v?.DeepClone();
        a["contentId"] = id;
        var seasons = SeasonIds(t);
        int number = seasons.IndexOf(id) + 1;
        // Las otras temporadas se llaman como la serie con «Temp. N»; la listada conserva su nombre.
        if (id != Str(t["contentId"]) && number > 1)
        {
            a["name"] = $"{Str(t["name"])} Temp. {number}";
            if (Str(t["alias"]).Length > 0) a["alias"] = $"{Str(t["alias"])} S{number}";
        }
        int episodes = number > 0 ? (int)t["seasons"]![id]! : 0;
        var posters = new JsonArray(
            Poster("poster", $"poster/{id}.jpg", request),
            Poster("stage", $"stage/{id}.jpg", request));
        // Cada episodio trae su fotograma (stage) tras el póster de la temporada.
        for (int e = 1; e <= episodes && detail; e++) posters.Add(Poster("stage", $"stage/{id}{e:00}.jpg", request));
        a["posterList"] = posters;
        if (!detail || seasons.Count == 0) return a;
        a["sameSeasonSeriesList"] = new JsonArray([.. seasons.Select((s, i) => (JsonNode)new JsonObject { ["contentId"] = s, ["seasonNumber"] = i + 1 })]);
        a["simpleProgramList"] = new JsonArray([.. Enumerable.Range(1, episodes).Select(e => (JsonNode)new JsonObject
        {
            ["contentId"] = $"{id}{e:00}", ["name"] = $"Capítulo {e}", ["seriesNumber"] = e, ["duration"] = "0:45:00",
        })]);
        return a;
    }

    private static JsonObject Poster(string type, string path, HttpRequest request) =>
        new() { ["fileType"] = type, ["fileUrl"] = StubServer.Self(request, "img.tvservice.example/" + path) };

    private static JsonArray Page(IEnumerable<JsonNode> items, JsonObject body) => new([.. Paged(items, body)]);

    /// <summary>Página pageNum (desde 1) de tamaño pageSize.</summary>
    private static IEnumerable<T> Paged<T>(IEnumerable<T> items, JsonObject body)
    {
        int size = Math.Max(1, Int(body["pageSize"]));
        int page = Math.Max(1, Int(body["pageNum"]));
        return items.Skip((page - 1) * size).Take(size);
    }

    private static bool HasToken(JsonNode? field, string value) =>
        Tokens(field).Any(x => x.Equals(value.Trim(), StringComparison.OrdinalIgnoreCase));

    private static IEnumerable<string> Tokens(JsonNode? field) => Str(field).Split(',').Select(x => x.Trim());

    private static string Str(JsonNode? n) => n?.ToString() ?? "";

    /// <summary>Número mandado como número o como texto; 0 si no lo es.</summary>
    private static int Int(JsonNode? n) => int.TryParse(Str(n), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;
}
