namespace ZalraRix.Motor.Tasima;

/// <summary>
/// Uzak sunucunun adresi.
///
/// Taban adres kurucuya verilmezse ortam değişkeninden, o da yoksa varsayılandan okunur.
///
///   * Tünel: <c>wss://</c> (<c>ws://</c> dev'de)
///   * API:   <c>https://</c>
///
/// Adres sabitlerde değil burada yaşar, böylece taşıma akışı ve sunucu deposu aynı ayardan okur.
/// </summary>
public sealed class SunucuAyari
{
    /// <summary>Varsayılan sunucu kökü.</summary>
    public const string VarsayilanTaban = "https://uzak-sunucu.example/uzak";
    public const string OrtamDegiskeni = "ZALRARIX_SUNUCU";

    /// <summary>Sondaki '/' kırpılmış taban adres.</summary>
    public string Taban { get; }

    /// <summary>
    /// Order: argument, then environment variable, then default. An empty or whitespace argument
    /// skips the variable and goes straight to the default.
    /// </summary>
    public SunucuAyari(string? taban = null)
    {
        if (taban is null)
            taban = Environment.GetEnvironmentVariable(OrtamDegiskeni);
        if (string.IsNullOrWhiteSpace(taban))
            taban = VarsayilanTaban;

        // The trailing '/' is trimmed so joined paths never contain "//".
        taban = taban.Trim().TrimEnd('/');
        // Only these four schemes are accepted. Relative or malformed addresses throw.
        if (!Uri.TryCreate(taban, UriKind.Absolute, out var uri)
            || (uri.Scheme is not ("https" or "http" or "wss" or "ws")))
        {
            throw new ArgumentException("Sunucu adresi geçersiz: " + taban);
        }
        Taban = taban;
    }

    /// <summary>
    /// Security follows the base: https or wss gives wss/https, and http or ws gives ws/http.
    /// </summary>
    private string Sema(bool ws)
    {
        var uri = new Uri(Taban);
        var guvenli = uri.Scheme is "https" or "wss";
        return ws ? (guvenli ? "wss" : "ws") : (guvenli ? "https" : "http");
    }

    private string Birlestir(bool ws, string yol)
    {
        var uri = new Uri(Taban);
        return $"{Sema(ws)}://{uri.Authority}{uri.AbsolutePath.TrimEnd('/')}{yol}";
    }

    /// <summary>HTTPS arabirimi kökünün altındaki API yolu: <c>/api/{yol}</c>.</summary>
    public Uri ApiUri(string yol) => new(Birlestir(false, "/api/" + yol.TrimStart('/')));

    /// <summary>Host'un sunucu tüneli: <c>/host</c>.</summary>
    public Uri HostUri() => new(Birlestir(true, "/host"));

    /// <summary>Aktif oturum bölgesi: <c>/rel/{oturumId}</c>. Host ve teknisyen aynı bölgede buluşur.</summary>
    public Uri RoleUri(string oturumId, string rol, string belirtec)
        => new(Birlestir(true, "/rel/" + Uri.EscapeDataString(oturumId))
               + "?rol=" + Uri.EscapeDataString(rol)
               + "&belirtec=" + Uri.EscapeDataString(belirtec));
}
