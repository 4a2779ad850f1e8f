/*
 * Names the two channel roles, stored as bytes, and the possible outcomes of the authentication
 * step.
 */
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZalraRix.Motor.Tasima;

namespace ZalraRix.Motor.Sifreleme
{
    public enum KanalRolu : byte { Host = 0, Viewer = 1 }
    public enum DogrulamaSonucu { Basarili, Reddedildi, Iptal, KodsuzReddedildi }
}
