/*
 * Fetches a GPT factory disk image into a cache directory and returns its path only once the
 * file's size and SHA-256 match the manifest. Chunked manifests are rebuilt by
 * ContentAddressedImageMaterializer and then checked against the whole-image hash. Legacy
 * manifests download into a ".partial" sibling, resume through an HTTP Range request, and take the
 * final name only after verification. VerifyAsync gates each step: a cached file that passes
 * returns without any request, and a failed download is deleted before the exception is thrown.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace NorreZa.Core;

public sealed class GptFactoryDownloader
{
	/// <summary>
	/// Shared client used for legacy requests and handed to the chunk materializer; this class
	/// never disposes it.
	/// </summary>
	private readonly HttpClient httpClient;

	/// <summary>
	/// 4 MiB, used both as the file stream buffer and as the read buffer, so a single read requests
	/// at most 4 MiB.
	/// </summary>
	private const int BufferSize = 4194304;

	public GptFactoryDownloader(HttpClient httpClient)
	{
		this.httpClient = httpClient;
	}

	public async Task<string> DownloadAsync(GptFactoryManifest manifest, string cacheDirectory, IProgress<DownloadProgress>? progress = null, CancellationToken cancellationToken = default)
	{
		if (manifest.IsChunked)
		{
			return await MaterializeChunkedAsync(manifest, cacheDirectory, progress, cancellationToken);
		}
		if (manifest.DownloadUrl == null)
		{
			throw new InvalidDataException("A legacy GPT factory manifest download URL-je hiányzik.");
		}
		Directory.CreateDirectory(cacheDirectory);
		string destination = Path.Combine(cacheDirectory, manifest.FileName);
		// A cached image that already verifies is returned at once, with progress reported as
		// complete and no network request.
		if (await VerifyAsync(destination, manifest, cancellationToken))
		{
			progress?.Report(new DownloadProgress(manifest.Size, manifest.Size)
			{
				BytesPerSecond = 0.0,
				EstimatedRemaining = TimeSpan.Zero
			});
			return destination;
		}
		string partial = destination + ".partial";
		// The partial file's current length is the resume offset; zero means no partial file
		// exists.
		long existing = File.Exists(partial) ? new FileInfo(partial).Length : 0;
		// A partial file that already holds the full size (a stop before the final move) asks for
		// no range; it takes the final name once it verifies.
		if (existing == manifest.Size && await VerifyAsync(partial, manifest, cancellationToken))
		{
			File.Move(partial, destination, overwrite: true);
			return destination;
		}
		// A partial file of that size that failed, or a longer one, can never verify, so it is
		// discarded and the download restarts from zero.
		if (existing >= manifest.Size)
		{
			File.Delete(partial);
			existing = 0L;
		}
		using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, manifest.DownloadUrl);
		if (existing > 0)
		{
			// Example: 1000 bytes on disk and a 5000-byte image give "bytes=1000-4999", so the
			// server should send 4000 bytes.
			request.Headers.Range = new RangeHeaderValue(existing, manifest.Size - 1);
		}
		using HttpResponseMessage response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
		// A server that ignores the range replies 200 with the whole body; appending that would
		// corrupt the file, so the partial is dropped and a fresh download begins. An error status
		// keeps the partial for the next attempt.
		if (existing > 0 && response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.PartialContent)
		{
			response.Dispose();
			File.Delete(partial);
			return await DownloadFromStartAsync(manifest, partial, destination, progress, cancellationToken);
		}
		response.EnsureSuccessStatusCode();
		// If the Content-Length header is missing, this check is skipped and AppendAsync's own
		// byte count enforces the size instead.
		long expectedContentLength = manifest.Size - existing;
		if (response.Content.Headers.ContentLength is long contentLength && contentLength != expectedContentLength)
		{
			throw new InvalidDataException($"A GPT factory IMG szerveroldali mérete eltér ({contentLength} != {expectedContentLength}).");
		}
		await AppendAsync(response, partial, existing, manifest.Size, progress, cancellationToken);
		// The hash covers the whole file, including resumed bytes, so a bad earlier chunk also
		// fails here; deleting the partial makes the next attempt start from zero.
		if (!await VerifyAsync(partial, manifest, cancellationToken))
		{
			File.Delete(partial);
			throw new InvalidDataException("A letöltött GPT factory IMG SHA-256 vagy méretellenőrzése sikertelen.");
		}
		// overwrite replaces a destination file that exists but failed verification above.
		File.Move(partial, destination, overwrite: true);
		return destination;
	}

	private async Task<string> MaterializeChunkedAsync(GptFactoryManifest manifest, string cacheDirectory, IProgress<DownloadProgress>? progress, CancellationToken cancellationToken)
	{
		if (manifest.ChunkIndexUrl == null || manifest.ChunkIndexSha256 == null)
		{
			throw new InvalidDataException("A chunkolt GPT factory manifestből hiányzik a chunk index.");
		}
		ContentAddressedImageMaterializer materializer = new ContentAddressedImageMaterializer(httpClient);
		string path = await materializer.MaterializeAsync(manifest.ChunkIndexUrl, manifest.ChunkIndexSize, manifest.ChunkIndexSha256, "factory", manifest.FileName, cacheDirectory, progress, cancellationToken);
		// The materializer's output is checked again against the full-image hash from the
		// manifest; a mismatch deletes it, so a bad image is never left behind.
		if (!await VerifyAsync(path, manifest, cancellationToken))
		{
			File.Delete(path);
			throw new InvalidDataException("A rekonstruált GPT factory IMG nem egyezik a signed manifest teljes image hashével.");
		}
		return path;
	}

	private async Task<string> DownloadFromStartAsync(GptFactoryManifest manifest, string partial, string destination, IProgress<DownloadProgress>? progress, CancellationToken cancellationToken)
	{
		if (manifest.DownloadUrl == null)
		{
			throw new InvalidDataException("A legacy GPT factory manifest download URL-je hiányzik.");
		}
		using HttpResponseMessage response = await httpClient.GetAsync(manifest.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
		response.EnsureSuccessStatusCode();
		if (response.Content.Headers.ContentLength is long contentLength && contentLength != manifest.Size)
		{
			throw new InvalidDataException($"A GPT factory IMG szerveroldali mérete eltér ({contentLength} != {manifest.Size}).");
		}
		await AppendAsync(response, partial, 0L, manifest.Size, progress, cancellationToken);
		if (!await VerifyAsync(partial, manifest, cancellationToken))
		{
			File.Delete(partial);
			throw new InvalidDataException("A letöltött GPT factory IMG SHA-256 vagy méretellenőrzése sikertelen.");
		}
		File.Move(partial, destination, overwrite: true);
		return destination;
	}

	private static async Task AppendAsync(HttpResponseMessage response, string partial, long existing, long total, IProgress<DownloadProgress>? progress, CancellationToken cancellationToken)
	{
		using Stream input = await response.Content.ReadAsStreamAsync(cancellationToken);
		// An offset of 0 truncates any existing file; otherwise new bytes are appended after the
		// resumed ones.
		using (FileStream output = new FileStream(partial, existing == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.None, BufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous))
		{
			byte[] buffer = new byte[BufferSize];
			long transferred = existing;
			DateTimeOffset started = DateTimeOffset.UtcNow;
			while (transferred < total)
			{
				// Each read is capped at the bytes still missing, so the file never grows past
				// total even when the server sends more.
				int toRead = (int)Math.Min(buffer.Length, total - transferred);
				int read = await input.ReadAsync(buffer.AsMemory(0, toRead), cancellationToken);
				// A zero-byte read means the body ended before total was reached; the partial file
				// keeps what was written, so a later call can resume from it.
				if (read == 0)
				{
					throw new EndOfStreamException("A GPT factory IMG letöltése idő előtt megszakadt.");
				}
				await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
				transferred += read;
				// Speed counts only the bytes transferred in this call. Example: resuming at 1000
				// with 3000 transferred after 2 s gives 1000 B/s, and 2000 bytes remaining gives
				// an ETA of 2 s. The 0.001 s floor prevents division by zero.
				double seconds = Math.Max((DateTimeOffset.UtcNow - started).TotalSeconds, 0.001);
				double speed = Math.Max(0L, transferred - existing) / seconds;
				progress?.Report(new DownloadProgress(transferred, total)
				{
					BytesPerSecond = speed,
					EstimatedRemaining = speed > 0.0 ? TimeSpan.FromSeconds((total - transferred) / speed) : null
				});
			}
			await output.FlushAsync(cancellationToken);
		}
	}

	private static async Task<bool> VerifyAsync(string path, GptFactoryManifest manifest, CancellationToken cancellationToken)
	{
		FileInfo info = new FileInfo(path);
		// The cheap size check runs first, so a missing or wrong-length file is never hashed.
		if (!info.Exists || info.Length != manifest.Size)
		{
			return false;
		}
		using SHA256 sha = SHA256.Create();
		await using FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous);
		byte[] hash = await sha.ComputeHashAsync(stream, cancellationToken);
		// FixedTimeEquals returns false when the lengths differ; a manifest hash that is not valid
		// hex makes FromHexString throw FormatException.
		return CryptographicOperations.FixedTimeEquals(hash, Convert.FromHexString(manifest.Sha256));
	}
}
