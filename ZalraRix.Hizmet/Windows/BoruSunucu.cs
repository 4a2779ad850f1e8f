using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using ZalraRix.Hizmet.Cekirdek;

namespace ZalraRix.Hizmet.Windows;

/// <summary>
/// Hizmet ↔ yardımcı iletişimi için tek bağlantılı ad borusu.
/// <para><b>ACL (oluşturulurken verilir):</b> ağ üzerinden erişim reddedilir; okuma/yazma izni
/// yalnız <see cref="BoruYetkisi.IzinliSidler"/> tarafından verilen SID'lere tanınır.</para>
/// <para>İlk satır belirteç olmalıdır; zaman aşımında, aşırı uzun satırda veya yanlış belirteçte
/// bağlantı kesilir.</para>
/// </summary>
public sealed class BoruSunucu
{
    private readonly string _boruAdi;
    private readonly string _beklenenBelirtec;
    private readonly string _etkinKullaniciSid;
    private readonly ISaglikGunlugu _gunluk;

    public BoruSunucu(string boruAdi, string beklenenBelirtec, string etkinKullaniciSid, ISaglikGunlugu gunluk)
    {
        _boruAdi = boruAdi; _beklenenBelirtec = beklenenBelirtec; _etkinKullaniciSid = etkinKullaniciSid; _gunluk = gunluk;
    }

    /// <summary>İlk satır (belirteç) için okuma zaman aşımı; sonraki satırlar zaman aşımsız okunur.</summary>
    public static readonly TimeSpan IlkSatirZamanAsimi = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Boru ACL'si: ağ SID'ine tam red + <see cref="BoruYetkisi.IzinliSidler"/> SID'lerine okuma/yazma izni.
    /// </summary>
    public static PipeSecurity AclOlustur(string? etkinKullaniciSid)
    {
        // Deny entries take precedence over allow entries, so a network logon is refused even when
        // its account also matches an allowed SID.
        var acl = new PipeSecurity();
        // Ağ üzerinden bağlanan hiçbir hesaba izin verilmez.
        acl.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Deny));
        foreach (var sid in BoruYetkisi.IzinliSidler(etkinKullaniciSid))
        {
            acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(sid), PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));
        }
        return acl;
    }

    /// <summary>Bağlantıyı bekler, belirteci doğrular, ardından satırları dağıtır.</summary>
    /// <param name="baglandi">Bağlantı doğrulandıktan sonra, satır gönderme kanalı verilerek
    /// çağrılır; köprü buradan yapılandırmayı yollar ve <c>KES</c> için tutar (istemci gelmemişken
    /// hiçbir iletim yapılmaz).</param>
    public async Task CalistirAsync(Func<string, string?> isle, CancellationToken iptal, Func<Func<string, Task>, Task>? baglandi = null)
    {
        // With one server instance, only one helper can be connected to this name at a time. Pipe
        // ACLs exist only on Windows; elsewhere (the tests) the pipe is made without one.
        using var boru = !OperatingSystem.IsWindows()
            ? new NamedPipeServerStream(_boruAdi, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096)
            : NamedPipeServerStreamAcl.Create(
            _boruAdi, PipeDirection.InOut, maxNumberOfServerInstances: 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous,
            inBufferSize: 4096, outBufferSize: 4096,
            pipeSecurity: AclOlustur(_etkinKullaniciSid));
        await boru.WaitForConnectionAsync(iptal);
        // An over-long line surfaces as InvalidDataException, and both read sites treat it as a
        // disconnect.
        var oku = new SinirliSatirOkuyucu(boru, 4096);
        // UTF8Encoding(false) writes no BOM, so the first line reaches the helper without stray
        // bytes. AutoFlush sends each line at once.
        using var yaz = new StreamWriter(boru, new UTF8Encoding(false), 4096, leaveOpen: true) { AutoFlush = true };

        // El sıkışma: ilk satır belirteci doğrular, zaman aşımlı okunur.
        string? ilkSatir;
        try
        {
            using var zaman = CancellationTokenSource.CreateLinkedTokenSource(iptal);
            // The linked source ends the handshake read on either service cancellation or the
            // 5-second limit. Both arrive as OperationCanceledException.
            zaman.CancelAfter(IlkSatirZamanAsimi);
            ilkSatir = await oku.OkuAsync(zaman.Token);
        }
        catch (Exception ex) when (ex is OperationCanceledException or InvalidDataException)
        {
            _gunluk.Uyari("Boru: el sıkışma zaman aşımı/aşırı uzun satır; bağlantı kesildi.");
            return;
        }
        // At EOF ilkSatir is null, and it is passed to BelirtecDogruMu as is.
        if (!BoruYetkisi.BelirtecDogruMu(ilkSatir, _beklenenBelirtec))
        {
            _gunluk.Uyari("Boru: geçersiz belirteç; bağlantı kesildi.");
            return;
        }
        // TAMAM is written before baglandi runs, so the helper sees the acknowledgement before any
        // configuration.
        await yaz.WriteLineAsync("TAMAM");

        // Writers using the send channel, and the loop's replies, take this semaphore one at a time.
        var kilit = new SemaphoreSlim(1, 1);
        Func<string, Task> gonder = async satir => { await kilit.WaitAsync(iptal); try { await yaz.WriteLineAsync(satir); } finally { kilit.Release(); } };
        if (baglandi is not null)
            await baglandi(gonder);

        while (!iptal.IsCancellationRequested && boru.IsConnected)
        {
            string? satir;
            try { satir = await oku.OkuAsync(iptal); }
            catch (InvalidDataException) { _gunluk.Uyari("Boru: aşırı uzun satır; bağlantı kesildi."); return; }
            // Null means the client closed. The loop ends and the pipe is disposed.
            if (satir is null) break; // EOF (istemci kapandı)
            var cevap = isle(satir);
            if (cevap is not null) await gonder(cevap);
        }
    }
}
