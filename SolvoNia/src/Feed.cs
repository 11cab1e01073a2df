/*
 * Loads a signed software catalog and downloads the installers it lists. Load picks the embedded
 * catalog when no source is set, a local file for a non-HTTPS path, or an HTTPS catalog plus
 * signature that must verify against a trusted RSA key; a verified remote bundle is cached for
 * offline use. Load sets Current, which Download and DownloadArtifact read, so Load has to run
 * first. Artifacts are stored in a folder named by their SHA-256 and reused only when size and
 * digest match.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SolvoNia
{
	// The feed has two parts: public metadata and a detached signature. A remote catalog is only used
	// after its signature has been verified; if a refresh fails, a previously verified cached copy is used.
	public sealed class Feed
	{
		/// <summary>
		/// One shared client serves every request, so the timeout and user agent set in
		/// CreateClient apply to the catalog, the share probe and all downloads.
		/// </summary>
		private static readonly HttpClient Client = CreateClient();
		public Settings Bootstrap;
		public UserState User;
		public LoadedCatalog Current;
		private static HttpClient CreateClient()
		{
			// This sets the protocol for the whole process, not only for this client.
			System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
			var c = new HttpClient();
			c.Timeout = TimeSpan.FromSeconds(30);
			c.DefaultRequestHeaders.UserAgent.ParseAdd("SolvoNia/" + Program.Version);
			return c;
		}
		public Feed(Settings bootstrap, UserState user) { Bootstrap = bootstrap; User = user; }
		public string Source { get { return Bootstrap.catalogUrl; } }
		public string[] Keys { get { return Bootstrap.trustedCatalogKeys; } }
		public string SignatureUrl { get { return Bootstrap.catalogSignatureUrl; } }
		public static void Verify(byte[] bytes, string signature, string[] keys)
		{
			// Several keys may be trusted at once. Keys with a modulus below 2,048 bits are skipped.
			if (keys == null || keys.Length == 0) throw new InvalidDataException("Kein öffentlicher Katalog-Prüfschlüssel konfiguriert.");
			// Trim drops surrounding whitespace or a trailing newline from the downloaded
			// signature text; text that is not valid Base64 throws before any key is tried.
			var sig = Convert.FromBase64String(signature.Trim());
			foreach (string key in keys) {
				using (var rsa = new RSACryptoServiceProvider()) {
					rsa.PersistKeyInCsp = false;
					rsa.FromXmlString(key);
					// A short key is skipped rather than rejected, so for keys [1024-bit,
					// 2048-bit] only the second is tried.
					if (rsa.KeySize < 2048) continue;
					// The first key that verifies ends the method; if none does, the loop falls
					// through to the exception below.
					if (rsa.VerifyData(bytes, CryptoConfig.MapNameToOID("SHA256"), sig)) return;
				}
			}
			throw new InvalidDataException("Katalogsignatur ungültig.");
		}
		// The configured share address must use HTTPS and the same host as the catalog address.
		private async Task OpenAnonymousShare(CancellationToken ct)
		{
			// With no share configured, Load skips this probe entirely.
			if (string.IsNullOrWhiteSpace(Bootstrap.sharingFolderUrl)) return;
			Uri u; Uri source;
			if (!Uri.TryCreate(Bootstrap.sharingFolderUrl, UriKind.Absolute, out u) || u.Scheme != "https" || !Uri.TryCreate(Source, UriKind.Absolute, out source) || u.Host != source.Host) throw new InvalidDataException("Ungültige feste OneDrive-Freigabe.");
			// Only the headers are awaited and the body is never read; the request just has to
			// succeed and stay on HTTPS.
			using (HttpResponseMessage r = await Client.GetAsync(u, HttpCompletionOption.ResponseHeadersRead, ct)) {
				r.EnsureSuccessStatusCode();
				// RequestUri here is the address after any redirects, so a redirect to plain HTTP
				// is caught.
				if (r.RequestMessage.RequestUri.Scheme != "https") throw new InvalidDataException("Unsichere Freigabe-Weiterleitung.");
			}
		}
		public async Task<LoadedCatalog> Load(CancellationToken ct)
		{
			string s = Source;
			// An empty source falls back to the catalog.json resource, validated as non-remote.
			if (string.IsNullOrWhiteSpace(s)) { Catalog cat = Data.Read<Catalog>(Data.Resource("catalog.json")); Policy.Validate(cat, false); return Current = new LoadedCatalog { Catalog = cat, Source = "Fest eingebundener Installer-Katalog", Retrieved = DateTime.Now }; }
			Uri uri; bool https = Uri.TryCreate(s, UriKind.Absolute, out uri) && uri.Scheme == "https"; if (!https) { if (Uri.TryCreate(s, UriKind.Absolute, out uri) && !uri.IsFile) throw new InvalidDataException("Katalogadresse muss HTTPS verwenden."); string local = uri != null && uri.IsFile ? uri.LocalPath : Path.GetFullPath(s); byte[] b=File.ReadAllBytes(local); Catalog cat=Data.Read<Catalog>(Encoding.UTF8.GetString(b)); Policy.Validate(cat,false); return Current=new LoadedCatalog{Catalog=cat,Source=local,Remote=false,Retrieved=DateTime.Now}; }
			// The cache folder is named by a hash of the source URL, so different catalog
			// addresses never share a bundle.
			string dir = Path.Combine(Data.Home, "catalog-cache", Data.Hash(Encoding.UTF8.GetBytes(s)));
			Directory.CreateDirectory(dir);
			try {
				await this.OpenAnonymousShare(ct);
				byte[] bytes = await GetLimited(s, ct);
				string signature = Encoding.UTF8.GetString(await GetLimited(SignatureUrl, ct));
				// The signature covers the exact downloaded bytes, so verification runs before any
				// parsing.
				Verify(bytes, signature, Keys);
				Catalog c = Data.Read<Catalog>(Encoding.UTF8.GetString(bytes));
				Policy.Validate(c, true);
				string cache = Path.Combine(dir, "bundle.json");
				// The bytes are stored as Base64 so the signed content survives unchanged for
				// re-verification, with the UTC time in round-trip format.
				Data.Save(cache, new System.Collections.Generic.Dictionary<string, string> { { "catalog", Convert.ToBase64String(bytes) }, { "signature", signature }, { "retrieved", DateTime.UtcNow.ToString("o") } });
				return Current = new LoadedCatalog { Catalog = c, Source = s, Remote = true, Retrieved = DateTime.Now };
			}
			catch (Exception e) {
				// Only cancellation requested through ct is passed on; other cancellations, such
				// as the client timeout, fall back to the cache.
				if (e is OperationCanceledException && ct.IsCancellationRequested) throw;
				string cache = Path.Combine(dir, "bundle.json");
				// Without a cached bundle the original failure is rethrown unchanged.
				if (!File.Exists(cache)) throw;
				var saved = Data.Load<System.Collections.Generic.Dictionary<string, string>>(cache, null);
				byte[] b = Convert.FromBase64String(saved["catalog"]);
				// The cached bundle is checked against the current keys, so a bundle signed by a
				// key no longer trusted fails here.
				Verify(b, saved["signature"], Keys);
				Catalog c = Data.Read<Catalog>(Encoding.UTF8.GetString(b));
				Policy.Validate(c, true);
				Data.Log("Offline-Katalog: " + e.GetType().Name);
				return Current = new LoadedCatalog { Catalog = c, Source = s, Remote = true, Cached = true, Retrieved = DateTime.Parse(saved["retrieved"]).ToLocalTime() };
			}
		}
		private static async Task<byte[]> GetLimited(string url, CancellationToken ct)
		{
			Uri u;
			if (!Uri.TryCreate(url, UriKind.Absolute, out u) || u.Scheme != "https") throw new InvalidDataException("Katalog und Signatur benötigen HTTPS-Adressen.");
			using (HttpResponseMessage r = await Client.GetAsync(u, HttpCompletionOption.ResponseHeadersRead, ct)) {
				r.EnsureSuccessStatusCode();
				if (r.RequestMessage.RequestUri.Scheme != "https") throw new InvalidDataException("Unsichere Weiterleitung.");
				using (Stream s = await r.Content.ReadAsStreamAsync())
				using (var m = new MemoryStream()) {
					byte[] b = new byte[8192]; int n;
					// The limit is 2,097,152 bytes and is checked before each write: exactly that
					// size passes, one byte more throws.
					while ((n = await s.ReadAsync(b, 0, b.Length, ct)) > 0) { if (m.Length + n > 2097152) throw new InvalidDataException("Katalog zu groß."); m.Write(b, 0, n); }
					return m.ToArray();
				}
			}
		}
		public async Task<string> Download(Release r, IProgress<DownloadStatus> progress, CancellationToken ct)
		{
			// Release downloads pass allowHtml false, so a web page response is refused.
			Policy.ValidateRelease(r, Current.Remote);
			return await this.DownloadArtifact(r.artifact, progress, ct, false);
		}
		public async Task<string> DownloadArtifact(Artifact artifact, IProgress<DownloadStatus> progress, CancellationToken ct, bool allowHtml = true)
		{
			// Verified files are cached by their recorded digest. An existing file is checked on a worker
			// thread before it is reused. New downloads stream to a uniquely named part file, are hashed
			// and then moved into place, replacing any existing file.
			string dir = Path.Combine(Data.Home, "downloads", artifact.sha256.ToLowerInvariant());
			// The digest is lowercased so the same hash in any letter case maps to one folder.
			Directory.CreateDirectory(dir);
			string target = Path.Combine(dir, artifact.fileName);
			if (File.Exists(target) && await Task.Run(() => Matches(target, artifact), ct)) return target;
			// In offline mode only files already in the cache can be returned.
			if (Current.Cached) throw new IOException("Offline: Dieser Installer liegt noch nicht vollständig im Cache.");
			// ZIP downloads need their expected size plus 64 MiB free on the target drive.
			if (artifact.fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) && new DriveInfo(Path.GetPathRoot(dir)).AvailableFreeSpace < artifact.sizeBytes.Value + 64L*1024*1024) throw new IOException("Nicht genug Speicher für den ZIP-Download.");
			// A random part name keeps parallel downloads of the same artifact from colliding,
			// since Copy opens it with CreateNew.
			string part = target + "." + Guid.NewGuid().ToString("N") + ".part";
			Uri u = new Uri(artifact.url);
			// The finally block removes the part file on every outcome; after a successful move it
			// no longer exists.
			try {
				// File URIs are copied directly, without the HTTPS and content-type checks.
				if (u.IsFile) using (FileStream src = File.OpenRead(u.LocalPath)) await Feed.Copy(src, part, artifact, progress, ct);
				else using (HttpResponseMessage r = await Client.GetAsync(u, HttpCompletionOption.ResponseHeadersRead, ct)) {
					r.EnsureSuccessStatusCode();
					if (r.RequestMessage.RequestUri.Scheme != "https") throw new InvalidDataException("Unsichere Download-Weiterleitung.");
					// When HTML is not allowed, a web page response is rejected before copying.
					if (!allowHtml && r.Content.Headers.ContentType != null && r.Content.Headers.ContentType.MediaType.IndexOf("html", StringComparison.OrdinalIgnoreCase) >= 0) throw new IOException("Der Link liefert eine Webseite statt eines Installers.");
					using (Stream src = await r.Content.ReadAsStreamAsync()) await Feed.Copy(src, part, artifact, progress, ct);
				}
				// The part file is verified before it replaces the target, so a bad download never
				// overwrites a good one.
				if (await Task.Run(() => Matches(part, artifact), ct)) {
					if (File.Exists(target)) File.Delete(target);
					File.Move(part, target);
					return target;
				}
				throw new InvalidDataException("Download stimmt nicht mit SHA-256 und Dateigröße überein.");
			} finally { if (File.Exists(part)) File.Delete(part); }
		}
		private static async Task Copy(Stream source, string target, Artifact artifact, IProgress<DownloadStatus> progress, CancellationToken ct)
		{
			// CreateNew throws if the part file already exists.
			using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, true)) {
				byte[] b = new byte[64 * 1024]; long total = 0; int n;
				// Copying stops as soon as the running total exceeds the expected size, and
				// progress is reported after each written chunk.
				while ((n = await source.ReadAsync(b, 0, b.Length, ct)) > 0) { total += n; if (total > artifact.sizeBytes.Value) throw new InvalidDataException("Download überschreitet die erwartete Größe."); await output.WriteAsync(b, 0, n, ct); progress.Report(new DownloadStatus(total, artifact.sizeBytes.Value)); }
			}
		}
		/// <summary>
		/// The length is compared first, so a size mismatch skips hashing; a missing sizeBytes
		/// never matches.
		/// </summary>
		public static bool Matches(string file, Artifact a)
		{
			// The comparison uses the catalogue's recorded size and digest.
			return new FileInfo(file).Length == a.sizeBytes && string.Equals(Data.FileHash(file), a.sha256, StringComparison.OrdinalIgnoreCase);
		}
	}
}
