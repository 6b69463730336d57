using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace CalsaVik.Core;

/// <summary>
/// Canale cifrato, autenticato e protetto dal replay tra host e visualizzatore.
/// </summary>
/// <remarks>
/// <para>
/// I due lati si scambiano la prova di conoscere la password <i>prima</i> che un qualunque messaggio
/// venga trattato, quindi chi non la conosce si vede solo scartare le connessioni.
/// </para>
/// <para>
/// L'host apre inviando 37 byte in chiaro: i quattro byte ASCII <c>PLKH</c>, la versione di protocollo,
/// un sale casuale a 16 byte e un nonce casuale a 16 byte (<c>hostNonce</c>). Entrambi i lati derivano una
/// chiave master con PBKDF2-HMAC-SHA256 a 120000 iterazioni. Il visualizzatore risponde con il proprio
/// nonce (<c>viewerNonce</c>) e con <c>HMAC-SHA256(master, "viewer" ‖ hostNonce ‖ viewerNonce)</c>, 48 byte
/// in tutto. L'host verifica quel valore con confronto a tempo costante e risponde a sua volta con
/// <c>HMAC-SHA256(master, "host" ‖ viewerNonce ‖ hostNonce)</c>, su 32 byte; il visualizzatore verifica
/// anche quello, così un host che non conosce la password non può spacciarsi per quello vero.
/// </para>
/// <para>
/// Dopo lo scambio ogni messaggio viaggia cifrato con AES-GCM. Le chiavi di sessione nascono da HKDF con
/// <c>hostNonce ‖ viewerNonce</c> come sale, la master come chiave di input e le etichette
/// «<c>calsavik-host2viewer</c>» e «<c>calsavik-viewer2host</c>» come info, trentadue byte ciascuna.
/// Il nonce AES-GCM di ogni messaggio contiene il contatore di sequenza a otto byte: non si ripete mai per
/// la stessa chiave, e confrontarlo con quello atteso respinge la riproposizione di messaggi precedenti.
/// Il TCP consegna in ordine, quindi basta un contatore per ciascun senso.
/// </para>
/// </remarks>
public sealed class SecureChannel : IDisposable
{
    /// <summary>
    /// The cap of 16 MiB bounds the single buffer that ReceiveAsync allocates from the peer's
    /// length field.
    /// </summary>
    const int MaxFrame = 16 * 1024 * 1024;                     // tetto anti-esaurimento memoria da peer ostile
    const int Pbkdf2Iterations = 120_000;

    readonly Stream _stream;
    readonly AesGcm _encryptor;                                // chiave di invio del lato locale
    readonly AesGcm _decryptor;                                // chiave di ricezione del lato locale
    readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Both counters start at zero on both sides. Each direction has its own key, so equal counter
    /// values in the two directions never reuse a nonce under one key.
    /// </summary>
    ulong _sendSeq, _recvSeq;

    SecureChannel(Stream stream, byte[] sendKey, byte[] recvKey)
    {
        _stream = stream;
        // The 16-byte tag size must match the tag slot written by SendAsync and the 12 + 16
        // minimum frame length checked by ReceiveAsync.
        _encryptor = new AesGcm(sendKey, 16);
        _decryptor = new AesGcm(recvKey, 16);
    }

    /// <summary>Lato host: invia il saluto, verifica che chi risponde conosca la password e si presenta a propria volta; una risposta sbagliata porta a <see cref="AuthenticationFailedException"/>.</summary>
    public static async Task<SecureChannel> AcceptAsync(Stream stream, string password, CancellationToken ct)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        var hostNonce = RandomNumberGenerator.GetBytes(16);

        // Layout: bytes 0–3 are the magic, byte 4 is the version, 5–20 are the salt and 21–36 are
        // hostNonce. ConnectAsync slices at exactly these offsets.
        var hello = new byte[4 + 1 + 16 + 16];                 // versione di protocollo, sale, nonce dell'host
        Encoding.ASCII.GetBytes(Protocol.Magic).CopyTo(hello, 0);
        hello[4] = Protocol.Version;
        salt.CopyTo(hello, 5);
        hostNonce.CopyTo(hello, 21);

        await stream.WriteAsync(hello, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);

        // 48 bytes arrive here: the viewer's 16-byte nonce followed by its 32-byte HMAC proof.
        var reply = await ReadExactAsync(stream, 48, ct).ConfigureAwait(false);
        var viewerNonce = reply[..16];
        var viewerProof = reply[16..];

        // The costly PBKDF2 derivation runs only after a complete 48-byte reply has arrived.
        var master = DeriveMaster(password, salt);

        // FixedTimeEquals takes the same time however many leading bytes match, so timing reveals
        // nothing about the expected proof.
        if (!CryptographicOperations.FixedTimeEquals(Proof(master, "viewer", hostNonce, viewerNonce), viewerProof))
        {
            await stream.WriteAsync(new byte[32], ct).ConfigureAwait(false);   // prova sbagliata: 32 byte nulli, come la lunghezza di quella vera
            throw new AuthenticationFailedException(CalsaVik.Core.Localization.L.T("core.channel.wrong_password"));
        }

        // The role label and the nonce order differ from the viewer's proof, so a viewer proof
        // cannot be sent back as a valid host proof.
        await stream.WriteAsync(Proof(master, "host", viewerNonce, hostNonce), ct).ConfigureAwait(false);   // controprova dell'host
        await stream.FlushAsync(ct).ConfigureAwait(false);

        // Both sides pass the nonces in the same order (host, viewer), so they derive identical
        // keys. Only the send/receive assignment is swapped between the two sides.
        var (hostKey, viewerKey) = SessionKeys(master, hostNonce, viewerNonce);
        return new SecureChannel(stream, sendKey: hostKey, recvKey: viewerKey);
    }

    /// <summary>Lato visualizzatore: legge il saluto, dimostra di conoscere la password, verifica a propria volta la password dell'host e prepara il canale.</summary>
    public static async Task<SecureChannel> ConnectAsync(Stream stream, string password, CancellationToken ct)
    {
        var hello = await ReadExactAsync(stream, 4 + 1 + 16 + 16, ct).ConfigureAwait(false);
        if (Encoding.ASCII.GetString(hello, 0, 4) != Protocol.Magic)
            throw new InvalidDataException(CalsaVik.Core.Localization.L.T("core.channel.not_a_host"));
        if (hello[4] != Protocol.Version)
            throw new InvalidDataException(CalsaVik.Core.Localization.L.T("core.channel.protocol_mismatch", ("host", hello[4]), ("viewer", Protocol.Version)));

        // These offsets mirror the hello layout built in AcceptAsync.
        var salt = hello[5..21];
        var hostNonce = hello[21..37];
        var viewerNonce = RandomNumberGenerator.GetBytes(16);

        var master = DeriveMaster(password, salt);

        var reply = new byte[32 + 16];
        viewerNonce.CopyTo(reply, 0);
        Proof(master, "viewer", hostNonce, viewerNonce).CopyTo(reply, 16);

        await stream.WriteAsync(reply, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);

        // A rejected viewer receives 32 zero bytes here. The read therefore completes and the
        // comparison below rejects them.
        var hostProof = await ReadExactAsync(stream, 32, ct).ConfigureAwait(false);
        if (!CryptographicOperations.FixedTimeEquals(Proof(master, "host", viewerNonce, hostNonce), hostProof))
            throw new AuthenticationFailedException(CalsaVik.Core.Localization.L.T("core.channel.untrusted_host"));

        var (hostKey, viewerKey) = SessionKeys(master, hostNonce, viewerNonce);
        return new SecureChannel(stream, sendKey: viewerKey, recvKey: hostKey);
    }

    /// <summary>Chiave master dalla password con PBKDF2-HMAC-SHA256.</summary>
    static byte[] DeriveMaster(string password, byte[] salt)
        => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password ?? ""), salt, Pbkdf2Iterations, HashAlgorithmName.SHA256, 32);

    /// <summary>Prova lato viewer/host: HMAC-SHA256(master, ruolo ‖ nonce del pari ‖ proprio nonce), sempre su 32 byte.</summary>
    static byte[] Proof(byte[] master, string role, byte[] peerNonce, byte[] ownNonce)
    {
        // The role is ASCII, so its character count equals its byte count: "viewer" gives 6 + 32 =
        // 38 bytes and "host" gives 36.
        var data = new byte[role.Length + 32];
        Encoding.ASCII.GetBytes(role).CopyTo(data, 0);
        peerNonce.CopyTo(data, role.Length);
        ownNonce.CopyTo(data, role.Length + 16);
        return HMACSHA256.HashData(master, data);
    }

    /// <summary>Chiavi di sessione separate per senso di percorrenza: (host→viewer, viewer→host).</summary>
    static (byte[] hostKey, byte[] viewerKey) SessionKeys(byte[] master, byte[] hostNonce, byte[] viewerNonce)
    {
        // The HKDF salt is hostNonce followed by viewerNonce. Both nonces are fresh for every
        // connection, so session keys differ every time, even with the same password.
        var salt = new byte[32];
        hostNonce.CopyTo(salt, 0);
        viewerNonce.CopyTo(salt, 16);
        return (
            HKDF.DeriveKey(HashAlgorithmName.SHA256, master, 32, salt, Encoding.ASCII.GetBytes("calsavik-host2viewer")),
            HKDF.DeriveKey(HashAlgorithmName.SHA256, master, 32, salt, Encoding.ASCII.GetBytes("calsavik-viewer2host")));
    }

    /// <summary>Invia un messaggio cifrato: quattro byte di lunghezza, nonce con il contatore a otto byte, poi testo cifrato e tag.</summary>
    public async Task SendAsync(byte[] payload, CancellationToken ct)
    {
        await _sendLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Layout: a 4-byte length, a 12-byte nonce, the ciphertext and a 16-byte tag. For
            // example, a 100-byte payload gives a 132-byte frame whose length field is 128.
            var frame = new byte[16 + payload.Length + 16];    // lunghezza + nonce + testo cifrato + tag di autenticità
            BinaryPrimitives.WriteInt32LittleEndian(frame, 12 + payload.Length + 16);        // conta dal nonce in poi, così il ricevitore legge il resto in un colpo solo
            // Nonce bytes 4–7 stay zero. The counter fills bytes 8–15, and it is incremented
            // inside the lock, so concurrent senders get distinct counters and their frames go out
            // in counter order.
            BinaryPrimitives.WriteUInt64BigEndian(frame.AsSpan(8), _sendSeq++);              // va scritto prima di cifrare: fa parte del nonce
            _encryptor.Encrypt(nonce: frame.AsSpan(4, 12), plaintext: payload,
                               ciphertext: frame.AsSpan(16, payload.Length), tag: frame.AsSpan(16 + payload.Length, 16));

            await _stream.WriteAsync(frame, ct).ConfigureAwait(false);
            await _stream.FlushAsync(ct).ConfigureAwait(false);
        }
        finally { _sendLock.Release(); }
    }

    /// <summary>Invia il contenuto di un <see cref="MsgWriter"/> e lo rilascia.</summary>
    public Task SendAsync(MsgWriter writer, CancellationToken ct)
    {
        // The writer is disposed as soon as the send task is returned, not when the send
        // completes. Only the array produced by ToArray is used after that.
        using (writer) return SendAsync(writer.ToArray(), ct);
    }

    /// <summary>Riceve il prossimo messaggio, o <c>null</c> se il canale si è chiuso in pulito.</summary>
    public async Task<byte[]?> ReceiveAsync(CancellationToken ct)
    {
        var lenBuf = await TryReadExactAsync(_stream, 4, ct).ConfigureAwait(false);
        if (lenBuf is null) return null;

        var length = BinaryPrimitives.ReadInt32LittleEndian(lenBuf);
        // The minimum of 28 bytes (nonce plus tag) allows an empty payload.
        if (length < 12 + 16 || length > MaxFrame)
            throw new InvalidDataException(CalsaVik.Core.Localization.L.T("core.channel.bad_frame"));

        var body = await ReadExactAsync(_stream, length, ct).ConfigureAwait(false);
        // The counter is checked before decrypting. It is also part of the authenticated nonce, so
        // altering it makes Decrypt throw a CryptographicException.
        var seq = BinaryPrimitives.ReadUInt64BigEndian(body.AsSpan(4, 8));
        if (seq != _recvSeq++)
            throw new InvalidDataException(CalsaVik.Core.Localization.L.T("core.channel.tampered"));

        var payloadLen = length - 12 - 16;
        var plaintext = new byte[payloadLen];
        _decryptor.Decrypt(nonce: body.AsSpan(0, 12), ciphertext: body.AsSpan(12, payloadLen), tag: body.AsSpan(12 + payloadLen), plaintext: plaintext);
        return plaintext;
    }

    /// <summary>Legge esattamente <paramref name="count"/> byte, o lancia se il peer se ne va prima.</summary>
    static async Task<byte[]> ReadExactAsync(Stream stream, int count, CancellationToken ct)
        => await TryReadExactAsync(stream, count, ct).ConfigureAwait(false)
           ?? throw new EndOfStreamException(CalsaVik.Core.Localization.L.T("core.channel.peer_closed"));

    /// <summary>Come sopra, ma restituisce <c>null</c> se il canale si chiude in pulito prima di qualunque byte e lancia solo se si interrompe a metà.</summary>
    static async Task<byte[]?> TryReadExactAsync(Stream stream, int count, CancellationToken ct)
    {
        var buffer = new byte[count];
        var read = 0;
        while (read < count)
        {
            // ReadAsync may return fewer bytes than requested, so the loop keeps reading until the
            // buffer is full.
            var chunk = await stream.ReadAsync(buffer.AsMemory(read, count - read), ct).ConfigureAwait(false);
            if (chunk == 0)
            {
                if (read == 0) return null;                // chiusura pulita prima di qualunque byte
                throw new EndOfStreamException(CalsaVik.Core.Localization.L.T("core.channel.interrupted"));
            }
            read += chunk;
        }
        return buffer;
    }

    public void Dispose()
    {
        _encryptor.Dispose();
        _decryptor.Dispose();
        _sendLock.Dispose();
    }
}
