/*
 * Logs health messages to a daily file and, when the event source could be set up, to the
 * Application event log. Messages are masked before either write, and failures in either sink are
 * swallowed.
 */
using ZalraRix.Hizmet.Cekirdek;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace ZalraRix.Hizmet.Windows;

public sealed class SaglikGunlugu : ISaglikGunlugu
{
    private const string Kaynak = "ZalraRixHizmet";
    private readonly bool _olayGunlugu;
    private readonly object _kilit = new();

    public SaglikGunlugu()
    {
        // Creating an event source can fail without enough rights. Then the event log stays off
        // for this instance.
        try { if (!EventLog.SourceExists(Kaynak)) EventLog.CreateEventSource(Kaynak, "Application"); _olayGunlugu = true; }
        catch { _olayGunlugu = false; }
    }

    public void Bilgi(string m) => Yaz("BILGI", m, EventLogEntryType.Information);
    public void Uyari(string m) => Yaz("UYARI", m, EventLogEntryType.Warning);
    public void Hata(string m, Exception? ex = null) => Yaz("HATA", ex is null ? m : $"{m} {ex.GetType().Name}: {ex.Message}", EventLogEntryType.Error);

    private void Yaz(string seviye, string mesaj, EventLogEntryType tur)
    {
        mesaj = Maskele(mesaj);
        try
        {
            // The lock keeps appends from several threads to the same daily file in order.
            lock (_kilit)
            {
                Directory.CreateDirectory(Yollar.GunlukKlasoru);
                File.AppendAllText(Path.Combine(Yollar.GunlukKlasoru, $"hizmet-{DateTime.Now:yyyyMMdd}.log"), $"{DateTime.Now:O} [{seviye}] {mesaj}{Environment.NewLine}");
            }
        }
        catch { }
        if (_olayGunlugu)
        {
            try { EventLog.WriteEntry(Kaynak, mesaj, tur); }
            catch { }
        }
    }

    /// <summary>
    /// For example, "Parola: abc123" becomes "Parola=***". The key's case is kept, the separator
    /// becomes '=', and only the first non-space run is hidden.
    /// </summary>
    public static string Maskele(string s) =>
        Regex.Replace(s, @"(?i)(parola|sifre|şifre|belirtec|belirteç|anahtar|token|password|secret)\s*[=:]\s*\S+", "$1=***");
}
