/*
 * Turns the English country and genre strings that servers put in catalog fields into Spanish chip
 * labels, without changing the stored values. Country trims and lowercases its input, folds
 * spelling variants through Aliases onto one canonical key, and looks that key up in Countries.
 * Genre looks up the trimmed value in Genres as given. CountriesSorted groups inputs by their
 * Spanish label, so variants form one chip. The two Matches methods compare labels on both sides,
 * so a chip's raw value matches any item whose comma-separated field holds any variant of it.
 * Unknown values pass through trimmed, keeping their casing.
 */
using System.Globalization;

namespace LorvoLin.Core.Vod;

/// <summary>
/// Traducción y orden de los chips de filtro de Películas/Series.
///
/// La fuente de verdad son los literales en inglés con que los servidores
/// rellenan el campo; el valor mostrado es solo presentación y NO se
/// persiste: así el catálogo y la caché no cambian.
/// </summary>
public static class FilterLabels
{
    /// <summary>
    /// An alias is followed at most once, and its target is not looked up in Aliases again.
    /// Example: " Korea, Republic of " becomes "korea, republic of", then "south korea", then
    /// "Corea del Sur". "Narnia " has no entry and comes back as "Narnia". Both Matches methods and
    /// CountriesSorted key on this result, so two inputs count as the same country exactly when
    /// this returns the same string for both.
    /// </summary>
    public static string Country(string raw)
    {
        // Lowercasing with the invariant culture keeps the key the same under any device locale,
        // which the all-lowercase keys of Aliases and Countries rely on.
        var k = raw.Trim().ToLowerInvariant();
        // The alias target replaces the key. For example, "hong kong" and "hong kong (china)" both
        // become "hong kong sar china" before the label lookup.
        if (Aliases.TryGetValue(k, out var canonical)) k = canonical;
        // The fallback returns the input, not the canonical key, so an alias whose target has no
        // Countries entry shows the trimmed original text with its own casing.
        return Countries.TryGetValue(k, out var label) ? label : raw.Trim();
    }

    /// <summary>
    /// Unlike Country, this lookup is case-sensitive and uses no aliases: "Action" gives "Acción",
    /// but "action" or "ACTION" come back unchanged. An already-Spanish value such as "Acción" is
    /// not a key either, so it also passes through as itself.
    /// </summary>
    public static string Genre(string raw) =>
        Genres.TryGetValue(raw.Trim(), out var label) ? label : raw.Trim();

    /// <summary>
    /// Groups use ordinal equality on the label, so untranslated names that differ only in case,
    /// such as "narnia" and "Narnia", stay separate chips. Example: ["Korea", "South Korea",
    /// "Spain"] gives ("Corea del Sur", "South Korea") and ("España", "Spain"). On equal lengths
    /// the first in input order wins, because the ordering is stable. Entries are not split on
    /// commas here. The raw value kept does not affect matching, since every member of a group maps
    /// to the same label. Sorting follows Spanish culture rules, so accented labels sit next to
    /// their base letter.
    /// </summary>
    public static IReadOnlyList<(string display, string raw)> CountriesSorted(IEnumerable<string> raw) =>
        raw.GroupBy(Country)
           .Select(g => (display: g.Key,
                         // Dos claves con el mismo label reciben la misma
                         // etiqueta; muestro la más completa.
                         raw: g.OrderByDescending(x => x.Length).First()))
           .OrderBy(x => x.display,
               StringComparer.Create(new CultureInfo("es"), ignoreCase: true))
           .ToList();

    /// <summary>
    /// Each entry yields one pair holding its Spanish label and the untrimmed original; inputs are
    /// neither grouped nor deduplicated.
    /// </summary>
    public static IReadOnlyList<(string display, string raw)> GenresSorted(IEnumerable<string> raw) =>
        // Se conserva el orden de entrada; solo se traduce la etiqueta.
        raw.Select(g => (display: Genre(g), raw: g)).ToList();

    /// <summary>Filtrado tolerante a servidores que traen nombres ya traducidos
    /// (compara siempre el canónico de ambos lados).</summary>
    public static bool MatchesCountry(string itemRaw, string selectedRaw) =>
        itemRaw.Split(',').Any(c => Country(c) == Country(selectedRaw));

    /// <summary>
    /// The tag field is split on commas, and Genre trims each part. Example: with tags "Drama,
    /// Acción", the selection "Action" gives "Acción" for the second part, so this returns true;
    /// the selection "action" stays "action" and matches no translated tag. MatchesCountry works
    /// the same way through Country, so "United States of America, Spain" matches the selection
    /// "united states". An empty field splits into one empty string, which matches only a selection
    /// that is empty or whitespace.
    /// </summary>
    public static bool MatchesGenre(string itemTags, string selectedRaw) =>
        itemTags.Split(',').Any(t => Genre(t) == Genre(selectedRaw));

    // ── Géneros: traducción al español ──
    private static readonly Dictionary<string, string> Genres = new()
    {
        ["Action"] = "Acción", ["Drama"] = "Drama", ["Adventure"] = "Aventura",
        ["Crime"] = "Crimen", ["Sci-Fi"] = "Ciencia ficción",
        ["Cartoon"] = "Dibujos animados", ["Comedy"] = "Comedia",
        ["Romance"] = "Romance", ["Animation"] = "Animación",
        ["Family"] = "Familiar", ["Fantasy"] = "Fantasía", ["Thriller"] = "Thriller",
        ["Horror"] = "Terror", ["History"] = "Historia", ["Mystery"] = "Misterio",
        ["Documentary"] = "Documental", ["Reality-TV"] = "Reality",
        ["Short"] = "Cortometraje", ["War"] = "Bélica", ["Western"] = "Western",
        ["Biography"] = "Biografía", ["Music"] = "Música", ["Sport"] = "Deportes",
        ["Game Shows"] = "Programas de juegos",
    };

    // Variantes de nombre de país que se reducen a una misma clave canónica;
    // sin mapear, aparecerían duplicadas en el chip.
    private static readonly Dictionary<string, string> Aliases = new()
    {
        ["united states of america"] = "united states",
        ["russian federation"] = "russia",
        ["korea"] = "south korea", ["republic of korea"] = "south korea",
        ["korea, republic of"] = "south korea",
        ["democratic people's republic of korea"] = "north korea",
        ["viet nam"] = "vietnam", ["iran, islamic republic of"] = "iran",
        ["syrian arab republic"] = "syria",
        ["venezuela, bolivarian republic of"] = "venezuela",
        ["bolivia, plurinational state of"] = "bolivia",
        ["tanzania, united republic of"] = "tanzania",
        ["moldova, republic of"] = "moldova",
        ["hong kong sar (china)"] = "hong kong sar china",
        ["hong kong (china)"] = "hong kong sar china",
        ["hong kong"] = "hong kong sar china",
        ["macao sar (china)"] = "macao sar china",
        ["macao"] = "macao sar china",
        ["taiwan, china"] = "taiwan", ["czech republic"] = "czechia",
        ["lao people's democratic republic"] = "laos",
        ["brunei darussalam"] = "brunei",
        ["côte d'ivoire"] = "côte d’ivoire", ["ivory coast"] = "côte d’ivoire",
    };

    /// <summary>
    /// Keys must stay lowercase, because Country lowercases before the lookup. Every Aliases target
    /// needs to be a key here, or that alias ends in Country's fallback instead of a Spanish label.
    /// Values are both the chip text and the grouping key, so two keys with the same value merge
    /// into one chip.
    /// </summary>
    private static readonly Dictionary<string, string> Countries = new()
    {
        ["ascension island"] = "Isla de la Ascensión", ["andorra"] = "Andorra",
        ["united arab emirates"] = "Emiratos Árabes Unidos",
        ["afghanistan"] = "Afganistán", ["antigua & barbuda"] = "Antigua y Barbuda",
        ["anguilla"] = "Anguila", ["albania"] = "Albania", ["armenia"] = "Armenia",
        ["curaçao"] = "Curazao", ["angola"] = "Angola", ["antarctica"] = "Antártida",
        ["argentina"] = "Argentina", ["american samoa"] = "Samoa Americana",
        ["austria"] = "Austria", ["australia"] = "Australia", ["aruba"] = "Aruba",
        ["åland islands"] = "Islas Aland", ["azerbaijan"] = "Azerbaiyán",
        ["bosnia & herzegovina"] = "Bosnia y Herzegovina", ["barbados"] = "Barbados",
        ["bangladesh"] = "Bangladés", ["belgium"] = "Bélgica",
        ["burkina faso"] = "Burkina Faso", ["bulgaria"] = "Bulgaria",
        ["bahrain"] = "Baréin", ["burundi"] = "Burundi", ["benin"] = "Benín",
        ["st. barthélemy"] = "San Bartolomé", ["bermuda"] = "Bermudas",
        ["brunei"] = "Brunéi", ["bolivia"] = "Bolivia",
        ["caribbean netherlands"] = "Caribe neerlandés", ["brazil"] = "Brasil",
        ["bahamas"] = "Bahamas", ["bhutan"] = "Bután",
        ["myanmar (burma)"] = "Myanmar (Birmania)", ["bouvet island"] = "Isla Bouvet",
        ["botswana"] = "Botsuana", ["belarus"] = "Bielorrusia", ["belize"] = "Belice",
        ["canada"] = "Canadá", ["cocos (keeling) islands"] = "Islas Cocos",
        ["congo - kinshasa"] = "República Democrática del Congo",
        ["central african republic"] = "República Centroafricana",
        ["congo - brazzaville"] = "Congo", ["switzerland"] = "Suiza",
        ["côte d’ivoire"] = "Côte d’Ivoire", ["cook islands"] = "Islas Cook",
        ["chile"] = "Chile", ["cameroon"] = "Camerún", ["china"] = "China",
        ["colombia"] = "Colombia", ["clipperton island"] = "Isla Clipperton",
        ["sark"] = "CQ", ["costa rica"] = "Costa Rica", ["serbia"] = "Serbia",
        ["cuba"] = "Cuba", ["cape verde"] = "Cabo Verde",
        ["christmas island"] = "Isla de Navidad", ["cyprus"] = "Chipre",
        ["czechia"] = "Chequia", ["germany"] = "Alemania",
        ["diego garcia"] = "Diego García", ["djibouti"] = "Yibuti",
        ["denmark"] = "Dinamarca", ["dominica"] = "Dominica",
        ["dominican republic"] = "República Dominicana", ["algeria"] = "Argelia",
        ["ceuta & melilla"] = "Ceuta y Melilla", ["ecuador"] = "Ecuador",
        ["estonia"] = "Estonia", ["egypt"] = "Egipto", ["western sahara"] = "Sáhara Occidental",
        ["eritrea"] = "Eritrea", ["spain"] = "España", ["ethiopia"] = "Etiopía",
        ["european union"] = "Unión Europea", ["eurozone"] = "zona del euro",
        ["finland"] = "Finlandia", ["fiji"] = "Fiyi",
        ["falkland islands"] = "Islas Malvinas", ["micronesia"] = "Micronesia",
        ["faroe islands"] = "Islas Feroe", ["france"] = "Francia", ["gabon"] = "Gabón",
        ["united kingdom"] = "Reino Unido", ["grenada"] = "Granada",
        ["georgia"] = "Georgia", ["french guiana"] = "Guayana Francesa",
        ["guernsey"] = "Guernesey", ["ghana"] = "Ghana", ["gibraltar"] = "Gibraltar",
        ["greenland"] = "Groenlandia", ["gambia"] = "Gambia", ["guinea"] = "Guinea",
        ["guadeloupe"] = "Guadalupe", ["equatorial guinea"] = "Guinea Ecuatorial",
        ["greece"] = "Grecia",
        ["south georgia & south sandwich islands"] =
            "Islas Georgia del Sur y Sandwich del Sur",
        ["guatemala"] = "Guatemala", ["guam"] = "Guam", ["guinea-bissau"] = "Guinea-Bisáu",
        ["guyana"] = "Guyana", ["hong kong sar china"] = "RAE de Hong Kong (China)",
        ["heard & mcdonald islands"] = "Islas Heard y McDonald",
        ["honduras"] = "Honduras", ["croatia"] = "Croacia", ["haiti"] = "Haití",
        ["hungary"] = "Hungría", ["canary islands"] = "Canarias",
        ["indonesia"] = "Indonesia", ["ireland"] = "Irlanda", ["israel"] = "Israel",
        ["isle of man"] = "Isla de Man", ["india"] = "India",
        ["british indian ocean territory"] = "Territorio Británico del Océano Índico",
        ["iraq"] = "Irak", ["iran"] = "Irán", ["iceland"] = "Islandia",
        ["italy"] = "Italia", ["jersey"] = "Jersey", ["jamaica"] = "Jamaica",
        ["jordan"] = "Jordania", ["japan"] = "Japón", ["kenya"] = "Kenia",
        ["kyrgyzstan"] = "Kirguistán", ["cambodia"] = "Camboya", ["kiribati"] = "Kiribati",
        ["comoros"] = "Comoras", ["st. kitts & nevis"] = "San Cristóbal y Nieves",
        ["north korea"] = "Corea del Norte", ["south korea"] = "Corea del Sur",
        ["kuwait"] = "Kuwait", ["cayman islands"] = "Islas Caimán",
        ["kazakhstan"] = "Kazajistán", ["laos"] = "Laos", ["lebanon"] = "Líbano",
        ["st. lucia"] = "Santa Lucía", ["liechtenstein"] = "Liechtenstein",
        ["sri lanka"] = "Sri Lanka", ["liberia"] = "Liberia", ["lesotho"] = "Lesoto",
        ["lithuania"] = "Lituania", ["luxembourg"] = "Luxemburgo",
        ["latvia"] = "Letonia", ["libya"] = "Libia", ["morocco"] = "Marruecos",
        ["monaco"] = "Mónaco", ["moldova"] = "Moldavia", ["montenegro"] = "Montenegro",
        ["st. martin"] = "San Martín", ["madagascar"] = "Madagascar",
        ["marshall islands"] = "Islas Marshall", ["north macedonia"] = "Macedonia del Norte",
        ["mali"] = "Mali", ["mongolia"] = "Mongolia",
        ["macao sar china"] = "RAE de Macao (China)",
        ["northern mariana islands"] = "Islas Marianas del Norte",
        ["martinique"] = "Martinica", ["mauritania"] = "Mauritania",
        ["montserrat"] = "Montserrat", ["malta"] = "Malta", ["mauritius"] = "Mauricio",
        ["maldives"] = "Maldivas", ["malawi"] = "Malaui", ["mexico"] = "México",
        ["malaysia"] = "Malasia", ["mozambique"] = "Mozambique", ["namibia"] = "Namibia",
        ["new caledonia"] = "Nueva Caledonia", ["niger"] = "Níger",
        ["norfolk island"] = "Isla Norfolk", ["nigeria"] = "Nigeria",
        ["vanuatu"] = "Vanuatu", ["nicaragua"] = "Nicaragua",
        ["netherlands"] = "Países Bajos", ["norway"] = "Noruega", ["nepal"] = "Nepal",
        ["nauru"] = "Nauru", ["niue"] = "Niue", ["new zealand"] = "Nueva Zelanda",
        ["oman"] = "Omán", ["panama"] = "Panamá", ["peru"] = "Perú",
        ["french polynesia"] = "Polinesia Francesa",
        ["papua new guinea"] = "Papúa Nueva Guinea", ["philippines"] = "Filipinas",
        ["pakistan"] = "Pakistán", ["poland"] = "Polonia",
        ["st. pierre & miquelon"] = "San Pedro y Miquelón",
        ["pitcairn islands"] = "Islas Pitcairn", ["puerto rico"] = "Puerto Rico",
        ["palestinian territories"] = "Territorios Palestinos",
        ["portugal"] = "Portugal", ["palau"] = "Palaos", ["paraguay"] = "Paraguay",
        ["qatar"] = "Catar", ["outlying oceania"] = "Territorios alejados de Oceanía",
        ["réunion"] = "Reunión", ["zimbabwe"] = "Zimbabue", ["romania"] = "Rumanía",
        ["russia"] = "Rusia", ["rwanda"] = "Ruanda", ["saudi arabia"] = "Arabia Saudí",
        ["solomon islands"] = "Islas Salomón", ["seychelles"] = "Seychelles",
        ["sudan"] = "Sudán", ["sweden"] = "Suecia", ["singapore"] = "Singapur",
        ["st. helena"] = "Santa Elena", ["slovenia"] = "Eslovenia",
        ["svalbard & jan mayen"] = "Svalbard y Jan Mayen", ["slovakia"] = "Eslovaquia",
        ["sierra leone"] = "Sierra Leona", ["san marino"] = "San Marino",
        ["senegal"] = "Senegal", ["somalia"] = "Somalia", ["suriname"] = "Surinam",
        ["south sudan"] = "Sudán del Sur", ["são tomé & príncipe"] = "Santo Tomé y Príncipe",
        ["el salvador"] = "El Salvador", ["sint maarten"] = "Sint Maarten",
        ["syria"] = "Siria", ["eswatini"] = "Esuatini", ["tristan da cunha"] = "Tristán de Acuña",
        ["turks & caicos islands"] = "Islas Turcas y Caicos", ["chad"] = "Chad",
        ["french southern territories"] = "Territorios Australes Franceses",
        ["togo"] = "Togo", ["thailand"] = "Tailandia", ["tajikistan"] = "Tayikistán",
        ["tokelau"] = "Tokelau", ["timor-leste"] = "Timor-Leste",
        ["turkmenistan"] = "Turkmenistán", ["tunisia"] = "Túnez", ["tonga"] = "Tonga",
        ["türkiye"] = "Turquía", ["trinidad & tobago"] = "Trinidad y Tobago",
        ["tuvalu"] = "Tuvalu", ["taiwan"] = "Taiwán", ["tanzania"] = "Tanzania",
        ["ukraine"] = "Ucrania", ["uganda"] = "Uganda",
        ["u.s. outlying islands"] = "Islas menores alejadas de EE. UU.",
        ["united nations"] = "Naciones Unidas", ["united states"] = "Estados Unidos",
        ["uruguay"] = "Uruguay", ["uzbekistan"] = "Uzbekistán",
        ["vatican city"] = "Ciudad del Vaticano",
        ["st. vincent & grenadines"] = "San Vicente y las Granadinas",
        ["vietnam"] = "Vietnam", ["venezuela"] = "Venezuela",
        ["british virgin islands"] = "Islas Vírgenes Británicas",
        ["u.s. virgin islands"] = "Islas Vírgenes de EE. UU.",
        ["wallis & futuna"] = "Wallis y Futuna", ["samoa"] = "Samoa",
        ["kosovo"] = "Kosovo", ["yemen"] = "Yemen", ["mayotte"] = "Mayotte",
        ["south africa"] = "Sudáfrica", ["zambia"] = "Zambia",
    };
}
