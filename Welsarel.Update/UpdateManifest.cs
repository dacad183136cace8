/*
 * Signs and verifies update manifests. Seal base64-encodes a payload and its ECDSA SHA-256
 * signature into a small JSON envelope marked version 1. Open checks the envelope's size and shape
 * and verifies the signature against a PEM public key. Only then does it deserialize the manifest
 * and validate its fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Welsarel.Update {
	public sealed record UpdateManifest(
		string App, string Version, string File, long Size,
		string Sha256, string Date, IReadOnlyList<string> Notes) {

		/// <summary>
		/// Allows no path separators, so File combined with a folder stays a plain name inside that
		/// folder; at most 81 characters come before .exe.
		/// </summary>
		private static readonly Regex FileName = new(@"^[A-Za-z0-9][A-Za-z0-9._-]{0,80}\.exe$", RegexOptions.CultureInvariant);
		/// <summary>
		/// Accepts only lowercase hex, which matches the lowercase digests the updater computes.
		/// </summary>
		private static readonly Regex Hex64 = new(@"^[0-9a-f]{64}$", RegexOptions.CultureInvariant);
		public const long MaxSize = 300L * 1024 * 1024;
		public const int MaxEnvelope = 64 * 1024;

		/// <summary>
		/// Throws on a malformed Version, but Open has already rejected those.
		/// </summary>
		public Version Parsed => System.Version.Parse(Version);

		public static byte[] Seal(byte[] payload, ECDsa privateKey) {
			byte[] signature = privateKey.SignData(payload, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
			return Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { v = 1, p = Convert.ToBase64String(payload), s = Convert.ToBase64String(signature) }));
		}

		/// <summary>
		/// The counterpart of <see cref="Seal"/>: null, with a short reason in <paramref name="why"/>,
		/// unless the signature verifies and the manifest is for <paramref name="app"/> and well formed.
		/// </summary>
		public static UpdateManifest? Open(byte[] envelope, string publicKeyPem, string app, out string? why) {
			// Checked before parsing, so oversized input is never parsed.
			if (envelope.Length > MaxEnvelope) return Fail("size", out why);
			byte[] payload, signature;
			try {
				using var doc = JsonDocument.Parse(envelope);
				var root = doc.RootElement;
				if (root.GetProperty("v").GetInt32() != 1) return Fail("envelope", out why);
				payload = Convert.FromBase64String(root.GetProperty("p").GetString()!);
				signature = Convert.FromBase64String(root.GetProperty("s").GetString()!);
			} catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException or ArgumentNullException) {
				return Fail("envelope", out why);
			}
			try {
				using var key = ECDsa.Create();
				key.ImportFromPem(publicKeyPem);
				// The payload is deserialized only after this check succeeds.
				if (!key.VerifyData(payload, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)) return Fail("signature", out why);
			} catch (CryptographicException) {
				// A platform whose crypto can't check ECDSA P-256 verifies nothing.
				return Fail("signature", out why);
			}
			UpdateManifest? m;
			try {
				// The Web defaults match property names case-insensitively, so camelCase keys such
				// as app and sha256 bind to the record's properties.
				m = JsonSerializer.Deserialize<UpdateManifest>(payload, new JsonSerializerOptions(JsonSerializerDefaults.Web));
			} catch (JsonException) {
				return Fail("manifest", out why);
			}
			if (m is null) return Fail("manifest", out why);
			if (m.App != app) return Fail("app", out why);
			if (m.File is null || !FileName.IsMatch(m.File)) return Fail("file", out why);
			if (m.Size <= 0 || m.Size > MaxSize) return Fail("size", out why);
			if (m.Sha256 is null || !Hex64.IsMatch(m.Sha256)) return Fail("sha256", out why);
			if (!System.Version.TryParse(m.Version, out _)) return Fail("version", out why);
			why = null;
			// A missing notes list becomes empty, so callers never see null Notes.
			return m with { Notes = m.Notes ?? [] };
		}

		private static UpdateManifest? Fail(string why, out string? error) {
			error = why;
			return null;
		}
	}
}
