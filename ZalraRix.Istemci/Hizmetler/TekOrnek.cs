using System.IO;
using System.IO.Pipes;
using System.Text;

namespace ZalraRix.Istemci.Hizmetler;

/// <summary>
/// Kullanıcı başına tek örnek: adlı bir mutex ilk örneği belirler; sonraki başlatmalar adlı boru
/// üstünden ilk örneğe tek satırlık bir komut (<c>baglan &lt;id&gt;</c> ya da <c>goster</c>) gönderir.
/// </summary>
public sealed class TekOrnek : IDisposable
{
    private readonly Mutex _mutex;
    private readonly string _boruAdi;
    private readonly CancellationTokenSource _iptal = new();

    /// <param name="ad">Mutex ve boru adı; null ise kullanıcı adı ve Windows oturumundan üretilir.</param>
    public TekOrnek(string? ad)
    {
        // The pipe name is machine-wide, so the session keeps two sessions of one user apart as the
        // Local\ mutex does.
        ad ??= $"ZalraRix.Istemci.{Environment.UserName}.{System.Diagnostics.Process.GetCurrentProcess().SessionId}";
        _boruAdi = ad;
        _mutex = new Mutex(true, @"Local\" + ad, out var ilk);
        Ilk = ilk;
    }

    /// <summary>Bu süreç kullanıcının ilk örneği mi?</summary>
    public bool Ilk { get; }

    /// <summary>Sonraki bir örnekten komut geldi; dinleyici iş parçacığında fırlar.</summary>
    public event Action<string>? KomutAlindi;

    /// <summary>Komutu ilk örneğe gönderir.</summary>
    public void Gonder(string komut)
    {
        using var boru = new NamedPipeClientStream(".", _boruAdi, PipeDirection.Out, PipeOptions.CurrentUserOnly);
        boru.Connect(5000);
        using var yazici = new StreamWriter(boru, new UTF8Encoding(false));
        yazici.WriteLine(komut);
    }

    /// <summary>Arka planda komut dinlemeye başlar; her bağlantıdan bir satır okunur.</summary>
    public void Dinle() => _ = Task.Run(async () =>
    {
        while (!_iptal.IsCancellationRequested)
        {
            try
            {
                await using var boru = new NamedPipeServerStream(_boruAdi, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await boru.WaitForConnectionAsync(_iptal.Token);
                using var okuyucu = new StreamReader(boru, Encoding.UTF8);
                var komut = await okuyucu.ReadLineAsync(_iptal.Token);
                if (!string.IsNullOrWhiteSpace(komut)) KomutAlindi?.Invoke(komut.Trim());
            }
            catch (OperationCanceledException) { return; }
            // A client that drops mid-line only ends that connection; listening goes on.
            catch (IOException) { }
        }
    });

    public void Dispose()
    {
        _iptal.Cancel();
        _mutex.Dispose();
    }
}
