/*
 * Handles device pairing and the encrypted message format both ends of a connection share.
 * PairingManager holds at most one short-lived pending code plus the stored device credentials,
 * guards them with one lock and writes credential changes through the store. Wire makes random
 * 256-bit base64 keys and seals JSON payloads with AES-GCM into an Envelope of nonce,
 * ciphertext-plus-tag and sequence number.
 */
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ContextDeck.Core;

public record PairingCode(int Version, string Host, int Port, string Id, string Key, string Name, long Expires);

public record DeviceCredential(string Id, string Key, string DeviceId, string Name);

public sealed class PairingManager(ICredentialStore store, TimeProvider? clock = null)
{
    private readonly TimeProvider clock = clock ?? TimeProvider.System;
    private readonly List<DeviceCredential> devices = [.. store.Load()];
    private PairingCode? pending;
    private readonly object gate = new();

    public IReadOnlyList<DeviceCredential> Devices { get { lock (gate) return [.. devices]; } }
    /// <summary>
    /// A new code replaces any pending one, so at most one pairing is in progress, and it expires
    /// two minutes after creation.
    /// </summary>
    public PairingCode Create(string host, int port, string name) { lock (gate) return pending = new(1, host, port, Guid.NewGuid().ToString("N"), Wire.Key(), name, clock.GetUtcNow().AddMinutes(2).ToUnixTimeMilliseconds()); }
    public (string Key, bool Pending)? Find(string id) {
        lock (gate) {
            // An unexpired pending code is checked before stored devices, and the flag tells the
            // caller which kind of key it got.
            if (pending?.Id == id && pending.Expires > clock.GetUtcNow().ToUnixTimeMilliseconds()) return (pending.Key, true);
            var device = devices.Find(d => d.Id == id);
            return device is null ? null : (device.Key, false);
        }
    }
    public bool Authorized(string id, string deviceId) { lock (gate) return devices.Any(d => d.Id == id && d.DeviceId == deviceId); }
    public DeviceCredential? Approve(string pairingId, string deviceId, string name) {
        lock (gate) {
            if (pending?.Id != pairingId || pending.Expires <= clock.GetUtcNow().ToUnixTimeMilliseconds()) return null;
            var device = new DeviceCredential(Guid.NewGuid().ToString("N"), Wire.Key(), deviceId, name);
            // A device that pairs again replaces its earlier credential instead of adding a second
            // one.
            var next = devices.Where(d => d.DeviceId != deviceId).Append(device).ToList();
            // Saving first means a throwing store leaves the in-memory list and the pending code
            // unchanged.
            store.Save(next); devices.Clear(); devices.AddRange(next); pending = null;
            return device;
        }
    }
    public void Deny(string id) { lock (gate) if (pending?.Id == id) pending = null; }
    public void Revoke(string id) { lock (gate) { var next = devices.Where(d => d.Id != id).ToList(); store.Save(next); devices.Clear(); devices.AddRange(next); } }
}

public record PairingAddress(string Address, string InterfaceName, bool HasGateway, bool IsWireless)
{
    public string Display => Address + " · " + InterfaceName;
}

public static class PairingAddresses
{
    /// <summary>
    /// Addresses with a gateway come first, then wireless ones within each group; LINQ ordering is
    /// stable, so ties keep input order.
    /// </summary>
    public static IEnumerable<PairingAddress> Prioritize(IEnumerable<PairingAddress> addresses) =>
        addresses.OrderByDescending(address => address.HasGateway).ThenByDescending(address => address.IsWireless);
}

public static class Wire
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static string Key() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    public static Envelope Seal(string key, string challenge, long seq, string direction, object payload)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        var plain = JsonSerializer.SerializeToUtf8Bytes(payload, Json);
        var cipher = new byte[plain.Length];
        var tag = new byte[16];
        using var gcm = new AesGcm(Convert.FromBase64String(key), 16);
        // The associated data binds the ciphertext to this challenge, direction and sequence
        // number, so a message replayed under another seq or in the other direction fails
        // authentication.
        gcm.Encrypt(nonce, plain, cipher, tag, Encoding.UTF8.GetBytes($"contextdeck:1:{challenge}:{direction}:{seq}"));
        // Data holds the ciphertext followed by the 16-byte tag, which Open splits off as the last
        // 16 bytes.
        var blob = new byte[cipher.Length + tag.Length];
        cipher.CopyTo(blob, 0);
        tag.CopyTo(blob, cipher.Length);
        return new(Convert.ToBase64String(nonce), Convert.ToBase64String(blob), seq);
    }
    public static JsonElement Open(string key, string challenge, long seq, string direction, Envelope envelope)
    {
        // The sequence is checked before any decoding, and the 64 KiB cap applies to the base64
        // text, not the decoded bytes.
        if (envelope.Seq != seq || envelope.Data.Length > 64 * 1024) throw new InvalidDataException("Invalid sequence.");
        var blob = Convert.FromBase64String(envelope.Data);
        if (blob.Length < 16) throw new InvalidDataException("Invalid message.");
        var cipher = new byte[blob.Length - 16]; var tag = blob.AsSpan(cipher.Length);
        using var gcm = new AesGcm(Convert.FromBase64String(key), 16);
        gcm.Decrypt(Convert.FromBase64String(envelope.Nonce), blob.AsSpan(0, cipher.Length), tag, cipher, Encoding.UTF8.GetBytes($"contextdeck:1:{challenge}:{direction}:{seq}"));
        return JsonSerializer.Deserialize<JsonElement>(cipher, Json);
    }
}

public record Envelope(string Nonce, string Data, long Seq);
