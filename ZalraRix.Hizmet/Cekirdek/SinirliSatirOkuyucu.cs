using System.Text;

namespace ZalraRix.Hizmet.Cekirdek;

/// <summary>
/// Akıştan UTF-8 satır okur; satır sonundaki <c>\r\n</c> ya da <c>\n</c> atılır. Akış bitince null
/// döner; sınırı aşan satır <see cref="InvalidDataException"/> atar.
/// </summary>
public sealed class SinirliSatirOkuyucu
{
    private readonly Stream _akis;
    private readonly int _azami;
    private readonly byte[] _tampon = new byte[4096];
    private int _bas, _son;

    public SinirliSatirOkuyucu(Stream akis, int azamiBayt)
    {
        _akis = akis;
        _azami = azamiBayt;
    }

    public async Task<string?> OkuAsync(CancellationToken iptal)
    {
        var satir = new MemoryStream();
        while (true)
        {
            if (_bas == _son)
            {
                _bas = 0;
                _son = await _akis.ReadAsync(_tampon, iptal);
                // Akış bitti: yarım kalan son satır verilir, sonraki çağrı null alır.
                if (_son == 0) return satir.Length == 0 ? null : Coz(satir);
            }
            var i = Array.IndexOf(_tampon, (byte)'\n', _bas, _son - _bas);
            var bitis = i < 0 ? _son : i;
            satir.Write(_tampon, _bas, bitis - _bas);
            if (satir.Length > _azami) throw new InvalidDataException($"Satır {_azami} baytı aşıyor.");
            _bas = i < 0 ? _son : i + 1;
            if (i >= 0) return Coz(satir);
        }
    }

    private static string Coz(MemoryStream satir)
    {
        var s = Encoding.UTF8.GetString(satir.GetBuffer(), 0, (int)satir.Length);
        return s.EndsWith('\r') ? s[..^1] : s;
    }
}
