using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using ZalraRix.Motor.Protokol;
using ZalraRix.Motor.Tasima;

namespace ZalraRix.Motor.Sifreleme;

/// <summary>
/// Oturumun uçtan uca şifreli kanalı. Aradaki röle güvenilir sayılmaz: iki uç <c>ElSikisma</c>
/// çerçeveleriyle ECDH (P-256) anlaşması yapar, her yön için ayrı AES-GCM anahtarı türetilir ve
/// sonraki her çerçeve sayaç nonce'uyla mühürlenir. Değişen, düşen, tekrarlanan ya da sırası
/// bozulan ileti <see cref="ProtokolHatasi"/> ile biter.
/// </summary>
public sealed class GuvenliKanal : IAsyncDisposable
{
    private const int EtiketBoyu = 16;
    private readonly IByteKanali _kanal;
    private readonly AesGcm _gonderAes, _alAes;
    private readonly SemaphoreSlim _gonderKilidi = new(1, 1);
    private ulong _gonderSayac, _alSayac;

    /// <summary>Host'un anlaşma açık anahtarı (iki uçta aynı bayt).</summary>
    public byte[] HostAcik { get; }
    /// <summary>Viewer'ın anlaşma açık anahtarı (iki uçta aynı bayt).</summary>
    public byte[] ViewerAcik { get; }

    private GuvenliKanal(IByteKanali kanal, byte[] hostAcik, byte[] viewerAcik, byte[] gonderAnahtari, byte[] alAnahtari)
    {
        _kanal = kanal;
        HostAcik = hostAcik;
        ViewerAcik = viewerAcik;
        _gonderAes = new AesGcm(gonderAnahtari, EtiketBoyu);
        _alAes = new AesGcm(alAnahtari, EtiketBoyu);
    }

    /// <summary>
    /// Açık anahtarları takas eder ve yön anahtarlarını türetir. El sıkışma başarısız olursa
    /// (süre, iptal, bozuk çerçeve) kanal kapatılır; onu sahiplenecek bir oturum yoktur.
    /// </summary>
    public static async Task<GuvenliKanal> ElSikisAsync(IByteKanali kanal, KanalRolu rol, CancellationToken iptal)
    {
        try { return await AnahtarTakasAsync(kanal, rol, iptal); }
        catch
        {
            await kanal.DisposeAsync();
            throw;
        }
    }

    private static async Task<GuvenliKanal> AnahtarTakasAsync(IByteKanali kanal, KanalRolu rol, CancellationToken iptal)
    {
        using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var benim = ecdh.PublicKey.ExportSubjectPublicKeyInfo();
        await kanal.GonderAsync(new Cerceve(CerceveTipi.ElSikisma,
            new VeriYazici().B((byte)rol).Bayt(benim).Al()).Serilestir(), iptal);

        var ham = await kanal.AlAsync(iptal) ?? throw new ProtokolHatasi("El sıkışma sırasında kanal kapandı.");
        var c = Cerceve.Coz(ham);
        if (c.Tip != CerceveTipi.ElSikisma || c.Veri.Length < 2 || c.Veri[0] == (byte)rol || c.Veri[0] > 1)
            throw new ProtokolHatasi("El sıkışma çerçevesi geçersiz.");
        var karsi = c.Veri[1..];

        byte[] sir;
        try
        {
            using var karsiEcdh = ECDiffieHellman.Create();
            karsiEcdh.ImportSubjectPublicKeyInfo(karsi, out _);
            sir = ecdh.DeriveRawSecretAgreement(karsiEcdh.PublicKey);
        }
        catch (CryptographicException) { throw new ProtokolHatasi("El sıkışma anahtarı geçersiz."); }

        var hostAcik = rol == KanalRolu.Host ? benim : karsi;
        var viewerAcik = rol == KanalRolu.Host ? karsi : benim;
        var tuz = hostAcik.Concat(viewerAcik).ToArray();
        var hostdan = HKDF.DeriveKey(HashAlgorithmName.SHA256, sir, 32, tuz, Encoding.ASCII.GetBytes("host->viewer"));
        var viewerdan = HKDF.DeriveKey(HashAlgorithmName.SHA256, sir, 32, tuz, Encoding.ASCII.GetBytes("viewer->host"));
        CryptographicOperations.ZeroMemory(sir);
        return rol == KanalRolu.Host
            ? new GuvenliKanal(kanal, hostAcik, viewerAcik, hostdan, viewerdan)
            : new GuvenliKanal(kanal, hostAcik, viewerAcik, viewerdan, hostdan);
    }

    private static byte[] Nonce(ulong sayac)
    {
        var n = new byte[12];
        BinaryPrimitives.WriteUInt64LittleEndian(n.AsSpan(4), sayac);
        return n;
    }

    public Task GonderAsync(CerceveTipi tip, byte[] veri, CancellationToken iptal) =>
        GonderAsync(new Cerceve(tip, veri), iptal);

    /// <summary>Gönderimler sıraya girer; sayaç ancak sırayla artarsa karşı uç açabilir.</summary>
    public async Task GonderAsync(Cerceve cerceve, CancellationToken iptal)
    {
        var acik = cerceve.Serilestir();
        await _gonderKilidi.WaitAsync(iptal);
        try
        {
            var mesaj = new byte[acik.Length + EtiketBoyu];
            _gonderAes.Encrypt(Nonce(_gonderSayac++), acik, mesaj.AsSpan(0, acik.Length), mesaj.AsSpan(acik.Length));
            await _kanal.GonderAsync(mesaj, iptal);
        }
        finally { _gonderKilidi.Release(); }
    }

    /// <summary>Sıradaki çerçeveyi açar; kanal temiz kapanınca null döner.</summary>
    public async Task<Cerceve?> AlAsync(CancellationToken iptal)
    {
        var mesaj = await _kanal.AlAsync(iptal);
        if (mesaj is null) return null;
        if (mesaj.Length < EtiketBoyu + Cerceve.BaslikBoyu || mesaj.Length > Cerceve.AzamiVeri + Cerceve.BaslikBoyu + EtiketBoyu)
            throw new ProtokolHatasi("Şifreli çerçeve boyu geçersiz.");
        var acik = new byte[mesaj.Length - EtiketBoyu];
        try { _alAes.Decrypt(Nonce(_alSayac++), mesaj.AsSpan(0, acik.Length), mesaj.AsSpan(acik.Length), acik); }
        catch (CryptographicException) { throw new ProtokolHatasi("Şifreli çerçeve doğrulanamadı."); }
        return Cerceve.Coz(acik);
    }

    public Task KapatAsync() => _kanal.KapatAsync();

    public async ValueTask DisposeAsync()
    {
        await _kanal.DisposeAsync();
        _gonderAes.Dispose();
        _alAes.Dispose();
    }
}
