using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace LorvoLin.Core.External;

/// <summary>
/// Reglas de la agenda de partidos: hora local, estado (próximo / en vivo / finalizado) y
/// la identidad de cada evento (liga, bandera del país, emoji del deporte, pastilla de texto).
/// </summary>
public static class FutbolAgenda
{
    public enum Status { Upcoming, Live, Finished }

    /// <summary>Tiempo que un evento cuenta como en vivo desde su hora de inicio.</summary>
    private static readonly TimeSpan LiveWindow = TimeSpan.FromHours(2);

    /// <summary>Deportes que se muestran (clave: <c>deportes</c> en minúsculas) y su emoji.</summary>
    private static readonly Dictionary<string, string> Sports = new()
    {
        ["futbol"] = "⚽", ["fútbol"] = "⚽", ["baloncesto"] = "🏀", ["basquet"] = "🏀", ["básquet"] = "🏀",
        ["tenis"] = "🎾", ["voley"] = "🏐", ["vóley"] = "🏐", ["beisbol"] = "⚾", ["béisbol"] = "⚾",
        ["boxeo"] = "🥊", ["mma"] = "🥊", ["formula 1"] = "🏎️", ["fórmula 1"] = "🏎️", ["rugby"] = "🏉",
        ["futbol americano"] = "🏈", ["fútbol americano"] = "🏈", ["ciclismo"] = "🚴", ["golf"] = "⛳",
    };

    /// <summary>Ligas con escudo propio (<c>Assets/Leagues/league_{clave}.png</c>), en orden de búsqueda.</summary>
    private static readonly (Regex Pattern, string Key)[] Leagues =
    {
        (new(@"champions"), "champions"),
        (new(@"europa league"), "europa"),
        (new(@"libertadores"), "libertadores"),
        (new(@"sudamericana"), "sudamericana"),
        (new(@"premier league"), "premier"),
        (new(@"\blaliga\b"), "laliga"),
        (new(@"brasileir"), "brasileirao"),
        (new(@"\bserie a\b"), "seriea"),
        (new(@"bundesliga"), "bundesliga"),
        (new(@"\bligue 1\b"), "ligue1"),
        (new(@"\bliga 1\b"), "liga1"),
        (new(@"\bliga profesional\b"), "ligaprofesional"),
        (new(@"\bliga mx\b"), "ligamx"),
        (new(@"\bmls\b"), "mls"),
    };

    /// <summary>País de la agenda (sin tildes, en minúsculas) → código ISO de flagcdn.</summary>
    private static readonly Dictionary<string, string> Countries = new()
    {
        ["peru"] = "pe", ["argentina"] = "ar", ["brasil"] = "br", ["chile"] = "cl", ["colombia"] = "co",
        ["ecuador"] = "ec", ["uruguay"] = "uy", ["paraguay"] = "py", ["bolivia"] = "bo", ["venezuela"] = "ve",
        ["mexico"] = "mx", ["estados unidos"] = "us", ["espana"] = "es", ["inglaterra"] = "gb-eng",
        ["italia"] = "it", ["alemania"] = "de", ["francia"] = "fr", ["portugal"] = "pt",
        ["paises bajos"] = "nl", ["holanda"] = "nl", ["arabia saudita"] = "sa",
    };

    public static bool KnownSport(string sport) => Sports.ContainsKey(sport.Trim().ToLowerInvariant());

    /// <summary>La hora del evento (en la zona de su proveedor) pasada a la hora local, "HH:mm".</summary>
    public static string LocalTime(MatchEvent m) =>
        StartOf(m) is { } start ? start.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture) : m.TimeRaw;

    /// <summary>Próximo antes de su hora, en vivo durante <see cref="LiveWindow"/>, luego finalizado.</summary>
    public static Status StatusOf(MatchEvent m)
    {
        if (StartOf(m) is not { } start) return Status.Upcoming;
        var now = DateTimeOffset.UtcNow;
        return now < start ? Status.Upcoming : now < start + LiveWindow ? Status.Live : Status.Finished;
    }

    public static bool IsLive(MatchEvent m) => StatusOf(m) == Status.Live;

    /// <summary>Clave del escudo de la liga (competición de <c>League</c> o del prefijo del título), o null.</summary>
    public static string? LeagueLogo(MatchEvent m)
    {
        var text = $"{m.League} {Competition(m)}".ToLowerInvariant();
        return Leagues.FirstOrDefault(l => l.Pattern.IsMatch(text)).Key;
    }

    /// <summary>Código ISO (flagcdn) del país del evento, o null si no se conoce.</summary>
    public static string? FlagIso(MatchEvent m) => Countries.GetValueOrDefault(Plain(m.Country));

    /// <summary>Emoji de un deporte distinto del fútbol (el fútbol es la pantalla misma).</summary>
    public static string? SportEmoji(MatchEvent m) =>
        Sports.TryGetValue(m.Sport.Trim().ToLowerInvariant(), out var e) && e != "⚽" ? e : null;

    /// <summary>Pastilla de texto: iniciales de la competición (o del país), o "VS".</summary>
    public static string BadgeOf(MatchEvent m)
    {
        var name = m.League.Length > 0 ? m.League : Competition(m).Length > 0 ? Competition(m) : m.Country;
        var words = name.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var badge = words.Length switch
        {
            0 => "VS",
            1 => words[0].Length > 3 ? words[0][..3] : words[0],
            _ => string.Concat(words.Take(4).Select(w => char.IsDigit(w[0]) ? w : w[..1])),
        };
        return badge.ToUpperInvariant();
    }

    /// <summary>La competición: el texto del título antes del último ':' ("Liga 1: A vs B").</summary>
    private static string Competition(MatchEvent m)
    {
        var colon = m.Title.LastIndexOf(':');
        return colon > 0 ? m.Title[..colon].Trim() : "";
    }

    /// <summary>Inicio del evento: <c>Date</c> (o hoy) + <c>TimeRaw</c> en la zona del proveedor.</summary>
    private static DateTimeOffset? StartOf(MatchEvent m)
    {
        if (!TimeOnly.TryParseExact(m.TimeRaw.Trim(), ["H:mm", "HH:mm"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var time))
            return null;
        var zone = Zone(m.TimeZone);
        var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, zone).DateTime);
        var date = DateOnly.TryParseExact(m.Date.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : today;
        var local = date.ToDateTime(time);
        return new DateTimeOffset(local, zone.GetUtcOffset(local));
    }

    /// <summary>Zona del proveedor: "GMT+1" / "GMT-5" como desfase fijo, si no un id IANA; UTC si no se conoce.</summary>
    private static TimeZoneInfo Zone(string id)
    {
        var gmt = Regex.Match(id, @"^(?:GMT|UTC)\s*([+-]\d{1,2})(?::?(\d{2}))?$");
        if (gmt.Success)
        {
            var hours = int.Parse(gmt.Groups[1].Value, CultureInfo.InvariantCulture);
            var minutes = gmt.Groups[2].Success ? int.Parse(gmt.Groups[2].Value, CultureInfo.InvariantCulture) : 0;
            var offset = new TimeSpan(hours, hours < 0 ? -minutes : minutes, 0);
            return TimeZoneInfo.CreateCustomTimeZone(id, offset, id, id);
        }
        return TimeZoneInfo.TryFindSystemTimeZoneById(id, out var tz) ? tz : TimeZoneInfo.Utc;
    }

    /// <summary>Texto sin tildes, recortado y en minúsculas.</summary>
    private static string Plain(string s) =>
        new(s.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD)
            .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray());
}
