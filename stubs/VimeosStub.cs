// Sustituto del reproductor embebido de LaMovie (vimeos.*): la página /e/{id} sirve el script
// pl.setup({file:"…m3u8", tracks:[…]}) empaquetado con eval(function(p,a,c,k,e,d)…), y /subs/ sirve
// los subtítulos .vtt de data/lamovie.
using System.Text;

namespace LorvoLin.Stubs;

public static class VimeosStub
{
    public const string Host = "vimeos.example";

    public static void Map(WebApplication app)
    {
        app.MapGet($"/{Host}/e/{{id}}", (string id, HttpRequest request) =>
        {
            var post = LaMovieStub.Find(id);
            if (post is null || post["seasons"] is not null) return Results.NotFound();
            var tracks = string.Join(",", (post["tracks"]?.AsArray() ?? []).Select(t =>
                $"{{file:\"{StubServer.Self(request, $"{Host}/subs/{t?["file"]}")}\",label:\"{t?["label"]}\"}}"));
            var setup = $"var pl=jwplayer(\"player\");pl.setup({{file:\"{MediaStub.ClipUrl(request)}\",tracks:[{tracks}]}});";
            return Results.Content($"<html><body><div id=\"player\"></div><script>{Pack(setup)}</script></body></html>", "text/html");
        });
        app.MapGet($"/{Host}/subs/{{file}}", (string file) =>
        {
            var path = StubServer.Data("lamovie/" + Path.GetFileName(file));
            return File.Exists(path) ? Results.File(path, "text/vtt") : Results.NotFound();
        });
    }

    private const string Digits = "0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";

    /// <summary>
    /// Empaquetador p,a,c,k,e,d en base 62: cada palabra alfanumérica distinta va al diccionario y en
    /// el texto queda su índice en base 62.
    /// </summary>
    public static string Pack(string code)
    {
        var words = new List<string>();
        var index = new Dictionary<string, int>();
        var payload = new StringBuilder();
        for (int i = 0; i < code.Length;)
        {
            if (!char.IsLetterOrDigit(code[i])) { payload.Append(code[i] == '\'' ? "\\'" : code[i]); i++; continue; }
            int end = i;
            while (end < code.Length && char.IsLetterOrDigit(code[end])) end++;
            var word = code[i..end];
            if (!index.TryGetValue(word, out var n)) { index[word] = n = words.Count; words.Add(word); }
            payload.Append(Base62(n));
            i = end;
        }
        return "eval(function(p,a,c,k,e,d){e=function(c){return(c<a?'':e(parseInt(c/a)))+((c=c%a)>35?String.fromCharCode(c+29):c.toString(36))};"
               + "while(c--)if(k[c])p=p.replace(new RegExp('\\\\b'+e(c)+'\\\\b','g'),k[c]);return p}"
               + $"('{payload}',62,{words.Count},'{string.Join("|", words)}'.split('|'),0,{{}}))";
    }

    private static string Base62(int n) => n < 62 ? Digits[n].ToString() : Base62(n / 62) + Digits[n % 62];
}
