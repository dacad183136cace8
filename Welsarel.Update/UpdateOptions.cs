/*
 * Finds, downloads and keeps a signed update for one app. CheckAsync fetches the envelope at Base,
 * verifies it and caches it with its ETag for conditional requests. DownloadAsync takes the
 * manifest and envelope that CheckAsync returns and streams the named file into a .part file while
 * hashing it. It then moves the file into place and saves the envelope beside it. Ready
 * re-verifies that saved pair on later runs, and Clean deletes it. Apart from the constructor's
 * scheme check, these methods return null and leave a short reason in LastError instead of
 * throwing.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Text.Json;

namespace Welsarel.Update {
	public sealed record UpdateOptions(
		string App, string CurrentVersion, Uri Base, string PublicKeyPem,
		string Folder);

	public sealed record ReadyUpdate(UpdateManifest Manifest, string ExePath);

	public sealed class Updater {
		private const string EnvelopeName = "manifest.json";

		public string LastError { get; private set; } = "";

		UpdateOptions _o; HttpClient _http;
		public Updater(UpdateOptions options, HttpClient http) {
			// Plain HTTP is refused unless the host is loopback.
			if (options.Base.Scheme != Uri.UriSchemeHttps && !options.Base.IsLoopback) throw new ArgumentException("업데이트는 HTTPS 로만 받는다", nameof(options));
			(_o, _http) = (options, http);
		}

		public static Updater For(UpdateOptions options) {
			// The ten-minute client timeout covers large downloads; CheckAsync adds its own
			// shorter limit.
			var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
			http.DefaultRequestHeaders.UserAgent.ParseAdd(options.App + "/" + options.CurrentVersion);
			return new Updater(options, http);
		}

		public int NotModified { get; private set; }
		/// <summary>
		/// These hold the last good envelope and its ETag, and they are only set together after a
		/// successful full read.
		/// </summary>
		string? _etag; byte[]? _lastEnvelope;

		public async Task<(UpdateManifest Manifest, byte[] Envelope)?> CheckAsync(CancellationToken ct = default) {
			try {
				using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
				// Caps the whole check at ten seconds, and the caller's token can still cancel it
				// sooner.
				cts.CancelAfter(TimeSpan.FromSeconds(10));
				using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_o.Base, EnvelopeName));
				// Sent only when a cached envelope exists, so a 304 always has bytes to reuse.
				if (_etag is not null && _lastEnvelope is not null) request.Headers.TryAddWithoutValidation("If-None-Match", _etag);
				using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token);
				byte[]? envelope;
				// A 304 reuses the cached bytes, but they still pass through Open again below. A
				// 304 with no cache falls to the else branch and fails as "http 304".
				if (response.StatusCode == System.Net.HttpStatusCode.NotModified && _lastEnvelope is not null) { envelope = _lastEnvelope; NotModified++; }
				else {
					if (!response.IsSuccessStatusCode) return Fail<(UpdateManifest, byte[])?>($"http {(int)response.StatusCode}");
					envelope = await ReadLimited(response, UpdateManifest.MaxEnvelope, cts.Token);
					if (envelope is null) return Fail<(UpdateManifest, byte[])?>("size");
					_etag = response.Headers.ETag?.ToString();
					_lastEnvelope = envelope;
				}
				var manifest = UpdateManifest.Open(envelope, _o.PublicKeyPem, _o.App, out var why);
				if (manifest is null) return Fail<(UpdateManifest, byte[])?>(why!);
				// A valid manifest that is not newer is reported as "same", not returned.
				return IsNewer(manifest) ? (manifest, envelope) : Fail<(UpdateManifest, byte[])?>("same");
			} catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException or IOException) {
				return Fail<(UpdateManifest, byte[])?>(ex.GetType().Name);
			}
		}

		public async Task<ReadyUpdate?> DownloadAsync(UpdateManifest m, byte[] envelope, CancellationToken ct = default) {
			var ready = Ready();
			// If the same version is already downloaded and verified, it is reused without
			// fetching. Ready may also clean out stale files here.
			if (ready is not null && ready.Manifest.Version == m.Version) return ready;
			Directory.CreateDirectory(_o.Folder);
			// m.File passed the FileName pattern in Open, so target stays inside Folder.
			var target = Path.Combine(_o.Folder, m.File);
			var part = target + ".part";
			try {
				using var response = await _http.GetAsync(new Uri(_o.Base, m.File), HttpCompletionOption.ResponseHeadersRead, ct);
				if (!response.IsSuccessStatusCode) return Fail<ReadyUpdate?>($"http {(int)response.StatusCode}");
				await using var source = await response.Content.ReadAsStreamAsync(ct);
				await using (var file = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None)) {
					using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
					var buffer = new byte[80 * 1024];
					long total = 0;
					int read;
					while ((read = await source.ReadAsync(buffer, ct)) > 0) {
						total += read;
						// Aborts on the chunk that crosses the declared size. For example, with
						// Size 1000 and 80 KiB chunks, a 1100-byte body fails on its first chunk.
						if (total > m.Size) { file.Close(); File.Delete(part); return Fail<ReadyUpdate?>("size"); }
						sha.AppendData(buffer, 0, read);
						await file.WriteAsync(buffer.AsMemory(0, read), ct);
					}
					await file.FlushAsync(ct);
					var digest = Convert.ToHexStringLower(sha.GetHashAndReset());
					// Both the exact length and the lowercase hex digest must match. A short body
					// is caught here because the loop only guards against excess.
					if (total != m.Size || digest != m.Sha256) { file.Close(); File.Delete(part); return Fail<ReadyUpdate?>("sha256"); }
				}
				// The file is renamed into place only after it is verified, so target never holds
				// a partial or unchecked download.
				File.Move(part, target, overwrite: true);
				// The envelope is written after the executable, so a saved envelope only ever
				// follows its verified file.
				AtomicWrite(Path.Combine(_o.Folder, EnvelopeName), envelope);
				// Drops executables from earlier downloads; a locked file is skipped and left in
				// place.
				foreach (var old in Directory.EnumerateFiles(_o.Folder, "*.exe"))
					if (!string.Equals(old, target, StringComparison.OrdinalIgnoreCase)) {
						try { File.Delete(old); } catch (IOException) { } catch (UnauthorizedAccessException) { }
					}
				return new ReadyUpdate(m, target);
			} catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException or IOException or UnauthorizedAccessException) {
				// Removes the partial file on failure so the next attempt starts clean.
				try { if (File.Exists(part)) File.Delete(part); } catch (IOException) { } catch (UnauthorizedAccessException) { }
				return Fail<ReadyUpdate?>(ex.GetType().Name);
			}
		}

		/// <summary>
		/// Trusts nothing on disk: it re-opens the saved envelope with the signature check,
		/// requires a newer version, and re-hashes the executable. Any mismatch, including a
		/// version that is no longer newer after an upgrade, clears the folder.
		/// </summary>
		public ReadyUpdate? Ready() {
			try {
				var envelopePath = Path.Combine(_o.Folder, EnvelopeName);
				if (!File.Exists(envelopePath)) return null;
				var manifest = UpdateManifest.Open(File.ReadAllBytes(envelopePath), _o.PublicKeyPem, _o.App, out _);
				var exe = manifest is null ? null : Path.Combine(_o.Folder, manifest.File);
				if (manifest is not null && IsNewer(manifest) && exe is not null && File.Exists(exe)
					&& new FileInfo(exe).Length == manifest.Size && Sha256Of(exe) == manifest.Sha256)
					return new ReadyUpdate(manifest, exe);
				Clean();
				return null;
			} catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
		}

		/// <summary>
		/// Deletes only the envelope, executables and partial downloads, leaving other files in
		/// Folder untouched.
		/// </summary>
		public void Clean() {
			if (!Directory.Exists(_o.Folder)) return;
			foreach (var path in Directory.EnumerateFiles(_o.Folder)) {
				var name = Path.GetFileName(path);
				if (name == EnvelopeName || name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".part", StringComparison.OrdinalIgnoreCase))
					try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
			}
		}

		/// <summary>
		/// Version compares numerically by component, so 1.10 is newer than 1.2. An unparseable
		/// current version makes every manifest count as not newer.
		/// </summary>
		bool IsNewer(UpdateManifest m)
			=> Version.TryParse(_o.CurrentVersion, out var cur) && m.Parsed > cur;

		public static string Sha256Of(string path) {
			using var stream = File.OpenRead(path);
			return Convert.ToHexStringLower(SHA256.HashData(stream));
		}

		static async Task<byte[]?> ReadLimited(HttpResponseMessage response, int limit, CancellationToken ct) {
			// Rejects early on a declared Content-Length, but the loop still counts the bytes,
			// because the header may be absent or wrong.
			if (response.Content.Headers.ContentLength is > 0 and var length && length > limit) return null;
			await using var stream = await response.Content.ReadAsStreamAsync(ct);
			using var ms = new MemoryStream();
			var buffer = new byte[8192];
			int read;
			while ((read = await stream.ReadAsync(buffer, ct)) > 0) {
				// With the 64 KiB limit, 61440 bytes buffered plus an 8192-byte read exceeds
				// 65536, so the read stops with null.
				if (ms.Length + read > limit) return null;
				ms.Write(buffer, 0, read);
			}
			return ms.ToArray();
		}

		/// <summary>
		/// Writing to a temporary file and then renaming it means readers see either the old
		/// envelope or the whole new one.
		/// </summary>
		static void AtomicWrite(string path, byte[] bytes) {
			var temp = path + ".tmp";
			File.WriteAllBytes(temp, bytes);
			File.Move(temp, path, overwrite: true);
		}

		/// <summary>
		/// Records the reason and returns default, which is null for the nullable result types used
		/// here.
		/// </summary>
		T Fail<T>(string why) { LastError = why; return default!; }
	}
}
