// Sustituto de agenda18.com: agenda.json, la agenda de la comunidad en la forma data[].attributes.
// Los eventos salen de stubs/data/futbol_agenda.json, puestos HOY en hora de Lima a offsetMin minutos
// de ahora; cada embed lleva su url en base64 en el `?r=` del iframe.
using System.Text;
using System.Text.Json.Nodes;

namespace LorvoLin.Stubs;

public static class Agenda18Stub
{
    private static readonly TimeZoneInfo Lima = TimeZoneInfo.FindSystemTimeZoneById("America/Lima");

    public static void Map(WebApplication app) =>
        app.MapGet("/agenda18.com/agenda.json", (HttpRequest request) =>
        {
            if (!FutbolStreams.FromPage(request, "https://futbollibresgol.pe/")) return Results.StatusCode(403);
            var now = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, Lima);
            var data = new JsonArray();
            foreach (var (e, i) in JsonNode.Parse(File.ReadAllText(StubServer.Data("futbol_agenda.json")))!.AsArray().Select((e, i) => (e!, i)))
            {
                var at = now.AddMinutes((int)e["offsetMin"]!);
                var embeds = new JsonArray(e["embeds"]!.AsArray().Select(x => (JsonNode)new JsonObject
                {
                    ["attributes"] = new JsonObject
                    {
                        ["embed_name"] = (string)x!["name"]!,
                        ["embed_iframe"] = "https://agenda18.com/embed/eventos.html?r="
                            + Convert.ToBase64String(Encoding.UTF8.GetBytes((string)x["url"]!)),
                    },
                }).ToArray());
                data.Add(new JsonObject
                {
                    ["id"] = i + 1,
                    ["attributes"] = new JsonObject
                    {
                        ["diary_description"] = (string)e["description"]!,
                        ["diary_hour"] = at.ToString("HH:mm:00"),
                        ["date_diary"] = at.ToString("yyyy-MM-dd"),
                        ["deportes"] = (string)e["sport"]!,
                        ["destacado"] = (bool)e["featured"]!,
                        ["country"] = new JsonObject { ["data"] = new JsonObject { ["attributes"] = new JsonObject
                        {
                            ["name"] = (string)e["country"]!,
                            ["image"] = new JsonObject { ["data"] = new JsonObject { ["attributes"] =
                                new JsonObject { ["url"] = (string)e["image"]! } } },
                        } } },
                        ["embeds"] = new JsonObject { ["data"] = embeds },
                    },
                });
            }
            return Results.Json(new JsonObject { ["data"] = data });
        });
}
