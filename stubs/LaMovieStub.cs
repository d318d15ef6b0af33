// Sustituto de la API WordPress de LaMovie (lamovie.org/wp-api/v1): sliders, episodios por temporada y
// embeds del reproductor, más las imágenes de wp-content/uploads. Datos en data/lamovie/posts.json.
using System.Text.Json.Nodes;

namespace LorvoLin.Stubs;

public static class LaMovieStub
{
    public const string Host = "lamovie.org";

    private static readonly Lazy<JsonArray> Posts = new(() =>
        JsonNode.Parse(File.ReadAllText(StubServer.Data("lamovie/posts.json")))!["posts"]!.AsArray());

    public static void Map(WebApplication app)
    {
        var api = $"/{Host}/wp-api/v1";
        app.MapGet($"{api}/sliders", (string? postType, int? page, int? postsPerPage) =>
        {
            var posts = Posts.Value.OfType<JsonObject>()
                .Where(p => postType is null or "any" || (string?)p["type"] == postType)
                .Select(p => new JsonObject
                {
                    ["_id"] = Copy(p["_id"]), ["title"] = Copy(p["title"]), ["original_title"] = Copy(p["original_title"]),
                    ["overview"] = Copy(p["overview"]), ["release_date"] = Copy(p["release_date"]), ["rating"] = Copy(p["rating"]),
                    ["images"] = new JsonObject { ["backdrop"] = Copy(p["backdrop"]) },
                });
            return Data(new JsonObject { ["posts"] = Page(posts, page, postsPerPage) });
        });

        app.MapGet($"{api}/single/episodes/list", (string _id, int season, int? page, int? postsPerPage) =>
        {
            var seasons = Find(_id)?["seasons"] as JsonArray;
            if (seasons is null) return Results.NotFound();
            var episodes = seasons.FirstOrDefault(s => (int?)s?["number"] == season)?["episodes"] as JsonArray ?? [];
            return Data(new JsonObject
            {
                ["seasons"] = new JsonArray(seasons.Select(s => Copy(s?["number"])).ToArray()),
                ["posts"] = Page(episodes.OfType<JsonObject>().Select(e => new JsonObject
                {
                    ["_id"] = Copy(e["_id"]), ["title"] = Copy(e["title"]), ["episode_number"] = Copy(e["episode_number"]),
                    ["runtime"] = Copy(e["runtime"]), ["still_path"] = Copy(e["still_path"]),
                }), page, postsPerPage),
            });
        });

        // Las series no se reproducen: solo películas y episodios tienen embed.
        app.MapGet($"{api}/player", (string postId, HttpRequest request) =>
        {
            var post = Find(postId);
            if (post is null) return Results.NotFound();
            var embeds = new JsonArray();
            if (post["seasons"] is null)
                embeds.Add(new JsonObject { ["server"] = "LaMovie", ["url"] = StubServer.Self(request, $"{VimeosStub.Host}/e/{postId}") });
            return Data(new JsonObject { ["embeds"] = embeds });
        });

        // Every path under wp-content/uploads gives the same placeholder PNG in this stub, unlike
        // the real site, which serves the uploaded file found at that path.
        app.MapGet($"/{Host}/wp-content/uploads/{{**path}}", () => Results.File(StubServer.Data("media/placeholder.png"), "image/png"));
    }

    /// <summary>Película, serie o episodio con ese _id, o null.</summary>
    public static JsonObject? Find(string id)
    {
        foreach (var post in Posts.Value.OfType<JsonObject>())
        {
            if ((string?)post["_id"] == id) return post;
            foreach (var season in post["seasons"] as JsonArray ?? [])
                foreach (var ep in season?["episodes"] as JsonArray ?? [])
                    if ((string?)ep?["_id"] == id) return ep.AsObject();
        }
        return null;
    }

    private static JsonNode? Copy(JsonNode? node) => node?.DeepClone();

    private static JsonArray Page(IEnumerable<JsonObject> items, int? page, int? perPage)
    {
        int size = Math.Max(1, perPage ?? 10);
        return new JsonArray(items.Skip((Math.Max(1, page ?? 1) - 1) * size).Take(size).ToArray<JsonNode?>());
    }

    private static IResult Data(JsonObject data) => Results.Json(new JsonObject { ["data"] = data });
}
