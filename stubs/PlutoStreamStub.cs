// Sustituto de los streams en vivo de Pluto TV (stream.pluto-api.example): /channel/{id}/{archivo} sirve el
// clip de prueba en HLS a los canales que están en data/pluto_guide.json.
namespace LorvoLin.Stubs;

public static class PlutoStreamStub
{
    public const string Host = "stream.pluto-api.example";

    public static void Map(WebApplication app) =>
        app.MapGet($"/{Host}/channel/{{id}}/{{file}}", (string id, string file) =>
            PlutoChannelsStub.Channels().Any(c => c!["id"]!.GetValue<string>() == id) ? MediaStub.Clip(file) : Results.NotFound());
}
