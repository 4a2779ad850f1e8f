// Üye tarafındaki yardımcının gösterge köprüsü.
//
// Akış:
//   GOSTERGE <id> <ad> → gösterge host arayüzünde açılır ve
//   "GOSTERGE-TAMAM <id>" döner. Oturum göstergeyi Devral ile alır,
//   Bitti kapatır. BekleyenOmru içinde devralınmayan gösterge
//   kendiliğinden kapanır.
//
// KES: gösterge oturuma bağlanmadan kesilirse numara işaretlenir;
// KesildiMi bu işareti bir kez okur ve siler.
using System.Collections.Generic;
using ZalraRix.Ortak;
using ZalraRix.Motor.Oturum;

namespace ZalraRix.Yardimci;

public sealed class GostergeKoprusu
{
    // Üyenin bağlanıp göstergeyi devralma payı. Bu süre dolunca
    // devralınmamış gösterge kapanır.
    public static readonly TimeSpan BekleyenOmru = TimeSpan.FromSeconds(90);

    public const string Komut = "GOSTERGE";
    public const string Onay = "GOSTERGE-TAMAM";
    public const string Kes = "KES";

    private readonly IHostArayuzu ui_;
    private readonly Func<HostAyarlari> ayarUret_;
    private readonly Action<string> uyari_;
    private readonly Dictionary<string, Kayit> _kayitlar = new();
    private readonly HashSet<string> _kesilen = new();
    private readonly object kilit_ = new();

    public GostergeKoprusu(IHostArayuzu ui, Func<HostAyarlari> ayarUret,
                           Action<string> uyari)
    {
        ui_ = ui;
        ayarUret_ = ayarUret;
        uyari_ = uyari;
    }

    // Numara kesilmiş olarak işaretliyse işareti siler ve true döndürür.
    public bool KesildiMi(string id)
    {
        lock (kilit_)
            return _kesilen.Remove(id);
    }

    public int KayitSayisi
    {
        get
        {
            lock (kilit_)
                return _kayitlar.Count;
        }
    }

    // Göstergeyi üye yardımcıda açar; onay satırını döndürür.
    public string? GostergeIstegi(string? arguman)
    {
        var (id, ad) = Program.Ayir(arguman);
        if (id.Length == 0) return null;     // numarasız çağrı: kanalı yok
        var ayar = ayarUret_();
        IHostGostergesi gosterge;
        try
        {
            gosterge = ui_.GostergeAc(string.IsNullOrWhiteSpace(ad) ? "Teknisyen" : ad,
                                      ayar,
                                      () => KesAsync(id));
        }
        catch (Exception ex)
        {
            uyari_($"Gösterge açılamadı: {ex.Message}");
            return null;
        }
        lock (kilit_)
        {
            // The same id sent again stops the old timer and closes the old indicator, so an id
            // never has two open indicators.
            if (_kayitlar.Remove(id, out var eski))
            {
                eski.Sure?.Dispose();
                try { eski.Gosterge?.Kapat(); } catch (Exception) { }
            }
            var kayit = new Kayit { Gosterge = gosterge, Ayar = ayar };
            // The timer keeps this exact record, so a timer from a replaced record finds a
            // different instance and does nothing.
            _kayitlar[id] = kayit;
            // Bu süre içinde devralınmazsa gösterge kapanır.
            kayit.Sure = new Timer(_ => Zamanasimi(id, kayit),
                                   null, BekleyenOmru, Timeout.InfiniteTimeSpan);
        }
        return Onay + " " + id;
    }

    // Süre dolunca kayıt hâlâ AYNI ve oturuma atanmamışsa gösterge
    // kendiliğinden kapanır. Kayıt değiştiyse (eskinin geç çağrılan
    // zamanlayıcısı yenisini kapatmasın) ya da devralım olmuşsa
    // kapatma oturuma kalır.
    private void Zamanasimi(string id, Kayit kayit)
    {
        lock (kilit_)
        {
            if (!_kayitlar.TryGetValue(id, out var mevcut)
                || !ReferenceEquals(mevcut, kayit)
                || kayit.Devralindi || kayit.OturumKesici != null)
                return;
            _kayitlar.Remove(id);
        }
        // Disposing and closing happen outside kilit_, so the indicator's close code never runs
        // while the lock is held.
        kayit.Sure?.Dispose();
        try { kayit.Gosterge?.Kapat(); } catch (Exception) { }
    }

    // Numaraya ait kayıt varsa zamanlayıcısını durdurur; kaydın ayarını
    // ve göstergeyi devralan arayüzü döndürür. Kayıt yoksa varsayılan
    // ayar ve host arayüzü döner.
    public (HostAyarlari, IHostArayuzu?) Devral(string id)
    {
        Kayit? kayit;
        // Marked under the lock, so a timer firing just now leaves the record to the session.
        lock (kilit_) if (_kayitlar.TryGetValue(id, out kayit)) kayit.Devralindi = true;
        // No record for this id means the session gets default settings and the host UI, and opens
        // its own indicator.
        if (kayit == null) return (ayarUret_(), ui_);
        // The record stays in the map, but without its timer it no longer closes by itself.
        kayit.Sure?.Dispose();
        // Only this record is removed: a newer one under the same id stays.
        return (kayit.Ayar, new DevralanArayuz(ui_, kayit, () =>
        {
            lock (kilit_)
                if (_kayitlar.TryGetValue(id, out var mevcut) && ReferenceEquals(mevcut, kayit))
                    _kayitlar.Remove(id);
        }));
    }

    public void Bitti(string id)
    {
        Kayit? kayit;
        lock (kilit_) _kayitlar.Remove(id, out kayit);
        kayit?.Sure?.Dispose();
        try { kayit?.Gosterge?.Kapat(); } catch (Exception) { }
    }

    // Penceredeki Kes. Gösterge bir oturuma bağlıysa oturumun kesicisi
    // çağrılır; değilse numara kesilmiş olarak işaretlenir ve gösterge
    // kapatılır.
    public async Task KesAsync(string id)
    {
        Kayit? kayit;
        lock (kilit_) _kayitlar.TryGetValue(id, out kayit);
        if (kayit == null) return;
        var kesici = kayit.OturumKesici;
        // A bound session closes the indicator through its own cancel, so no mark is set here.
        if (kesici != null)
        {
            try { await kesici(); }
            catch (Exception) { }
            return;
        }
        lock (kilit_)
            if (_kesilen.Count < 64)    // gelmeyen GOSTERGE ile dolmasın
                _kesilen.Add(id);
        Bitti(id);
    }

    private sealed class Kayit
    {
        public IHostGostergesi? Gosterge;
        public HostAyarlari Ayar;
        public Func<Task>? OturumKesici;
        public Timer? Sure;
        public bool Devralindi;
    }

    // Devralınmış göstergeyi oturuma sunan ince sarmalayıcı; izin ve
    // bildirim çağrılarını host arayüzüne olduğu gibi iletir.
    private sealed class DevralanArayuz : IHostArayuzu
    {
        private readonly IHostArayuzu ic_;
        private readonly Kayit k_;
        private readonly Action kaldir_;

        public DevralanArayuz(IHostArayuzu ic, Kayit k, Action kaldir)
        { ic_ = ic; k_ = k; kaldir_ = kaldir; }

        public Task<bool> IzinIsteAsync(string t, string f) => ic_.IzinIsteAsync(t, f);
        public Task<bool> KodluIzinIsteAsync(string t, string f, string kod)
            => ic_.KodluIzinIsteAsync(t, f, kod);
        public void IzinIsteginiIptalEt() => ic_.IzinIsteginiIptalEt();
        public void Bildir(string m) => ic_.Bildir(m);

        public IHostGostergesi GostergeAc(string t, HostAyarlari a,
                                          Func<Task> hemenKes)
        {
            // Title and settings are ignored and the existing indicator is reused; setting
            // OturumKesici marks the record as bound.
            k_.OturumKesici = hemenKes;
            return new Sarici(k_.Gosterge!, kaldir_);
        }

        private sealed class Sarici : IHostGostergesi
        {
            private readonly IHostGostergesi gosterge_;
            private readonly Action kaldir_;

            public Sarici(IHostGostergesi g, Action kaldir)
            { gosterge_ = g; kaldir_ = kaldir; }
            public void Kapat()
            {
                // Önce kayıt haritadan düşer, sonra gösterge kapanır.
                kaldir_();
                // With the record already gone, a later KesAsync for this id does nothing.
                gosterge_.Kapat();
            }
        }
    }
}
