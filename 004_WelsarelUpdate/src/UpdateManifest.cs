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
		/// Allows only a plain .exe name with no separators, so the name cannot leave the update
		/// folder.
		/// </summary>
		private static readonly Regex FileName = new(@"^[A-Za-z0-9][A-Za-z0-9._-]{0,80}\.exe$", RegexOptions.CultureInvariant);
		private static readonly Regex Hex64 = new(@"^[0-9a-f]{64}$", RegexOptions.CultureInvariant);
		public const long MaxSize = 300L * 1024 * 1024;
		/// <summary>
		/// The signed envelope is capped at 64 KiB; larger responses are rejected before parsing.
		/// </summary>
		public const int MaxEnvelope = 64 * 1024;

		public Version Parsed => System.Version.Parse(Version);

		/// <summary>
		/// Signs the raw payload and wraps payload and DER signature as base64 in a small JSON
		/// envelope.
		/// </summary>
		public static byte[] Seal(byte[] payload, ECDsa privateKey) {
			byte[] signature = privateKey.SignData(payload, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
			return Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { v = 1, p = Convert.ToBase64String(payload), s = Convert.ToBase64String(signature) }));
		}

		private static UpdateManifest? Fail(string why, out string? error) {
			error = why;
			return null;
		}
	}
}
