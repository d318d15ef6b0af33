// Sustituto del CDN de la semilla de Pocket (catalog.example/catalogo/pocket_seed.json): como
// SeedCdnStub, con ETag y 304 Not Modified.
namespace LorvoLin.Stubs;

public static class CatalogCdnStub
{
    public const string Host = "catalog.example";

    public static void Map(WebApplication app) =>
        app.MapGet($"/{Host}/catalogo/pocket_seed.json", () => SeedCdnStub.Seed("pocket_seed.json"));
}
