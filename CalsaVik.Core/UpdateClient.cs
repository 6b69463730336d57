/*
 * Talks to the relay over a tunnel for update checks and downloads. CheckAsync sends the protocol
 * version, product and current version, verifies the signed manifest it gets back, and returns an
 * offer only when the manifest lists the product at a newer version. DownloadAsync asks for the
 * file by product and hash, streams it into the destination while hashing, and deletes it unless
 * size and hash match the offer. Both read their reply through ReadReplyAsync, which turns an
 * Error reply into a RelayException worded by Describe. Each call opens its own tunnel and bounds
 * the whole exchange with one linked timeout.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using CalsaVik.Core.Localization;

namespace CalsaVik.Core;

/// <summary>Client side of the update protocol.</summary>
public static class UpdateClient
{
	/// <summary>
	/// Covers connecting, the request and the entire body transfer, because one token governs them
	/// all.
	/// </summary>
	private static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(30);

	/// <summary>The offer for <paramref name="product"/>: null when nothing newer than the running
	/// version is available or the catalog doesn't list it.</summary>
	public static Task<UpdateOffer?> CheckAsync(RelayEndpoint directory, string product, CancellationToken ct)
		=> CheckAsync(directory, product, AppUpdate.CurrentVersion,
			AppUpdate.PublicKey ?? throw new InvalidOperationException(L.T("core.update.no_key")), ct);

	/// <summary>Explicit form, for tests.</summary>
	public static async Task<UpdateOffer?> CheckAsync(RelayEndpoint directory, string product,
		Version current, string publicKey, CancellationToken ct)
	{
		using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
		// Twenty seconds bound connect, send and reply together; cancelling the caller's token
		// cancels too.
		timeout.CancelAfter(TimeSpan.FromSeconds(20));
		using var tunnel = await RelayTunnel.OpenAsync(directory, timeout.Token).ConfigureAwait(false);
		await RelayProtocol.SendAsync(tunnel.Stream,
			new MsgWriter((byte)RelayOpcode.UpdateCheck).Byte(AppUpdate.ProtocolVersion).Str(product)
				.Str(AppUpdate.Format(current)), timeout.Token).ConfigureAwait(false);
		var reply = await ReadReplyAsync(tunnel.Stream, RelayOpcode.UpdateInfo, timeout.Token)
			.ConfigureAwait(false);
		var signed = new SignedRelease(reply.Str(), reply.Str());
		// An empty manifest is how the relay says there is nothing to offer, so null is returned
		// without verifying.
		if (signed.Manifest.Length == 0) return null;
		// The manifest's contents are used only after Verify has checked them against the public
		// key.
		var manifest = signed.Verify(publicKey);
		var file = manifest.For(product);
		// Compared against the normalized running version, so an equal version yields null just
		// like an older one.
		return file is { } && manifest.ParsedVersion > AppUpdate.Normalize(current)
			? new UpdateOffer(manifest, file) : null;
	}

	/// <summary>Downloads a verified release into <paramref name="destination"/>.</summary>
	public static async Task DownloadAsync(RelayEndpoint directory, UpdateOffer offer,
		string destination, CancellationToken ct)
	{
		using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
		timeout.CancelAfter(DownloadTimeout);
		using var tunnel = await RelayTunnel.OpenAsync(directory, timeout.Token).ConfigureAwait(false);
		await RelayProtocol.SendAsync(tunnel.Stream,
			new MsgWriter((byte)RelayOpcode.UpdateDownload).Byte(AppUpdate.ProtocolVersion)
				.Str(offer.File.Product).Str(offer.File.Sha256), timeout.Token).ConfigureAwait(false);
		var reply = await ReadReplyAsync(tunnel.Stream, RelayOpcode.UpdateData, timeout.Token)
			.ConfigureAwait(false);
		var length = reply.Long();
		// Checked before the file is created, so a size mismatch leaves nothing on disk.
		if (length != offer.File.Size)
			throw new UpdateException(L.T("core.update.size_mismatch"));
		var verified = false;
		try
		{
			using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
			await using (var file = new FileStream(destination, FileMode.Create, FileAccess.Write,
				FileShare.None, 81920, useAsync: true))
			{
				var buffer = new byte[81920];
				var left = length;
				while (left > 0)
				{
					// Never asks for more than the bytes still announced; with 100000 left, the
					// first read takes at most 81920 and a later one at most 18080.
					var read = await tunnel.Stream.ReadAsync(buffer.AsMemory(0,
						(int)Math.Min(buffer.Length, left)), timeout.Token).ConfigureAwait(false);
					// A zero-byte read means the stream ended before the announced length arrived.
					if (read == 0) throw new IOException(L.T("core.update.interrupted"));
					hash.AppendData(buffer, 0, read);
					await file.WriteAsync(buffer.AsMemory(0, read), timeout.Token).ConfigureAwait(false);
					left -= read;
				}
			}
			// Case-insensitive because ToHexString produces uppercase while the offer's hash may
			// be either case.
			if (!string.Equals(Convert.ToHexString(hash.GetHashAndReset()), offer.File.Sha256,
				StringComparison.OrdinalIgnoreCase))
				throw new UpdateException(L.T("core.update.hash_mismatch"));
			verified = true;
		}
		finally
		{
			// Any failure after the file is opened, cancellation included, removes the partial or
			// mismatched file.
			if (!verified) TryDelete(destination);
		}
	}

	private static async Task<MsgReader> ReadReplyAsync(Stream stream, RelayOpcode expected,
		CancellationToken ct)
	{
		var message = await RelayProtocol.ReceiveAsync(stream, ct).ConfigureAwait(false)
			?? throw new IOException(L.T("client.relay.closed"));
		if (message.Opcode == (byte)RelayOpcode.Error)
		{
			var error = (RelayError)message.Byte();
			// The download flag lets Describe use download-specific wording.
			throw new RelayException(error, Describe(error, message.Str(),
				expected == RelayOpcode.UpdateData));
		}
		if (message.Opcode != (byte)expected)
			throw new InvalidDataException(L.T("client.relay.unexpected_reply"));
		return message;
	}

	/// <summary>
	/// BadRequest reads as "gone" for a download but as a format problem for a check; other errors
	/// use the relay's generic description.
	/// </summary>
	private static string Describe(RelayError error, string message, bool download) => error switch
	{
		RelayError.BadRequest when download => L.T("core.update.gone"),
		RelayError.Busy when download => L.T("core.update.busy"),
		RelayError.RateLimited when download => L.T("core.update.rate_limited"),
		RelayError.BadRequest => L.T("core.update.bad_format"),
		_ => RelayProtocol.DescribeError(error, message),
	};

	internal static void TryDelete(string path)
	{
		// Failures are swallowed, so a file that is still locked simply stays.
		try { if (File.Exists(path)) File.Delete(path); }
		catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
	}
}
