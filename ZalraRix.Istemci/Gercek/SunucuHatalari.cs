/*
 * Turns a server error into Turkish user text in two steps. First it pulls a string `hata` code
 * out of a JSON body found in the exception message, then it maps known codes to fixed texts.
 * Unknown or missing codes fall back to a text chosen by HTTP status, and several codes share one
 * text.
 */
using System.Text.Json;

using ZalraRix.Motor.Tasima;

namespace ZalraRix.Istemci.Gercek;

/// <summary>Sunucunun hata karşılıklarını kullanıcıya Türkçe bir metin olarak çevirir.</summary>
public static class SunucuHatalari
{
    /// <summary>Adres kaydı var ama cihaz şu anda sunucuya bağlı değil — karşı taraf kapalı ya da çevrimdışı.</summary>
    public const string CihazUlasilamiyor = "Cihaza ulaşılamıyor (kapalı, çevrimdışı ya da yetkiniz yok).";

    /// <summary>Sunucu hatasından anlamlı bir hata kodunu okuyarak kullanıcı metni üretir.</summary>
    public static string Metin(SunucuHatasi e)
    {
        string? kod = null;
        // The JSON is read from the first '{' to the end, so text before the body is skipped. Any
        // text after the object makes `Parse` throw, and the code falls back to the status. For
        // example, a message ending in {"hata":"cihaz-limiti"} gives the code "cihaz-limiti".
        int ac = e.Message.IndexOf('{');
        if (ac >= 0)
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(e.Message[ac..]);
                // Only a string `hata` counts; a missing or non-string value leaves `kod` null.
                if (doc.RootElement.TryGetProperty("hata", out JsonElement h) && h.ValueKind == JsonValueKind.String)
                {
                    kod = h.GetString();
                }
            }
            catch (JsonException)
            {
                // Hata gövdesi biçimli değilse aşağıdaki durum koduna düşülür.
            }
        }

        // A null `kod` reaches the status fallback in the overload below.
        return Metin(kod, e.Durum);
    }

    /// <summary>Sunucunun <c>hata</c> kodunu ve HTTP durumunu Türkçe bir metne çevirir.</summary>
    public static string Metin(string? kod, int durum)
    {
        // A known code wins over the status, so "cihaz-limiti" with status 409 gives the limit
        // text, not "Bu kayıt zaten var". Codes match exactly and are case-sensitive. An unknown
        // code uses the status: for example, null with status 500 gives "Sunucu hatası (500).",
        // and null with status 401 asks the user to log in again.
        return kod switch
        {
            "kimlik-gecersiz" => "Kullanıcı adı veya parola hatalı.",
            "cok-fazla-deneme" => "Çok fazla deneme yapıldı; bir süre sonra tekrar deneyin.",
            "gecersiz-alan" => "Girilen bilgiler geçersiz.",
            "cihaz-ulasilamiyor" => CihazUlasilamiyor,
            "parola-en-az-10-karakter" => "Parola en az 10 karakter olmalıdır.",
            "parola-zayif" => "Parola çok zayıf: yaygın ya da ardışık bir parola, kullanıcı/ana hesap adını içeren parola kullanmayın; en az 10 karakter ve çeşitli karakterler kullanın.",
            "yeniden-kayit-kaniti-gerekli" => "Bu cihaz daha önce kayıtlı ancak cihaz anahtarı bulunamadı. Yöneticinizden Süpervizör panelinde «yeniden kayıt izni» vermesini isteyin.",
            "kurulum-anahtari-gecersiz" => "Kurulum anahtarı geçersiz.",
            "kurulum-anahtari-suresi-doldu" => "Kurulum anahtarının süresi dolmuş.",
            "cihaz-limiti" => "Lisanstaki cihaz sayısı sınırına ulaşıldı.",
            "cihaz-cevrimdisi" or "cevrimdisi" => "Cihaz şu anda çevrimdışı.",
            "yetkisiz" or "yetki-yok" => "Bu cihaza bağlanma yetkiniz yok.",
            "lisans-limiti" or "lisans-yok" or "limit" => "Lisans bu işleme izin vermiyor (limit ya da süre).",
            "cihaz-kapali" => "Cihaz yönetim tarafından kapatılmış.",
            "kurulum-anahtari-kullanilmis" => "Kurulum anahtarı daha önce kullanılmış.",
            "zaman-asimi" => "Müşteri zamanında yanıt vermedi.",
            "host-reddetti" or "reddedildi" => "Müşteri bağlantıyı reddetti.",
            "lisans-kodu-gecersiz" => "Lisans kodu geçersiz ya da bu lisans için yetkiniz yok.",
            "lisans-denetlenemedi" => "Lisans şu anda doğrulanamıyor; biraz sonra tekrar deneyin.",
            "musteri-bagi-yok" => "Bu cihaz bir müşteriye bağlı değil; kurulum anahtarıyla kurulmuş olmalı.",
            _ => durum switch
            {
                401 => "Oturum süresi doldu; yeniden giriş yapın.",
                403 => "Bu işlem için izniniz yok.",
                404 => "Kayıt bulunamadı.",
                409 => "Bu kayıt zaten var.",
                429 => "Çok fazla istek; biraz bekleyin.",
                _ => $"Sunucu hatası ({durum})."
            }
        };
    }
}
