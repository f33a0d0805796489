/*
 * Downloads the file a manifest describes into a cache directory, resumes earlier attempts, and
 * keeps it only after FileHashVerifier confirms size and SHA-256; a file already valid there is
 * returned without any request. Files of at least 16 MiB whose server answers a one-byte range
 * probe are fetched as four concurrent byte ranges into numbered segment files, then concatenated
 * into a .partial file. Otherwise, or when a segment request gets a non-206 reply, the file is
 * fetched sequentially into the .partial file. The .partial file takes the final name only after
 * verification, and a shared ProgressReporter throttles progress.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;

namespace NorreZa.Core;

public sealed class ReleaseDownloader
{
    // Négy HTTP Range-részlet halad egymással párhuzamosan, majd SHA-256 dönt felette.
    private const int BufferSize = 4 * 1024 * 1024;
    /// <summary>
    /// BuildSegments and DeleteSegmentFiles both loop over this count, so segment indices and
    /// segment file names follow from it.
    /// </summary>
    private const int ParallelSegmentCount = 4;

    /// <summary>
    /// Used for every request in this class; it is never disposed here.
    /// </summary>
    private HttpClient _httpClient;

    public ReleaseDownloader(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<string> DownloadAsync(ReleaseManifest manifest, string cacheDirectory, IProgress<DownloadProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(cacheDirectory);
        var destination = Path.Combine(cacheDirectory, manifest.FileName);

        // Ha már egyszer sikeresen letöltöttük (és újraindulás van), nem töltjük le újra
        var existing = await FileHashVerifier.VerifyAsync(destination, manifest.Size, manifest.Sha256, cancellationToken);
        // A matching cached file is reported as fully downloaded, with zero speed and zero
        // remaining time, and no request is made.
        if (existing.Valid)
        {
            progress?.Report(new DownloadProgress(manifest.Size, manifest.Size) { BytesPerSecond = 0, EstimatedRemaining = TimeSpan.Zero });
            return destination;
        }

        var partial = destination + ".partial";

        // The 16 MiB floor keeps every one of the four segments at least 4 MiB long. A range probe
        // that reports a total size differing from the manifest throws instead of falling back.
        if (manifest.Size >= 16L * 1024 * 1024 && await SupportsByteRangesAsync(manifest.DownloadUrl, manifest.Size, cancellationToken))
        {
            try
            {
                await DownloadParallelResumableAsync(manifest, partial, progress, cancellationToken);
            }
            catch (RangeNotSupportedException)
            {
                // Segment files from the failed parallel attempt are removed before the sequential
                // path starts writing the .partial file.
                DeleteSegmentFiles(partial);
                await DownloadSequentialResumableAsync(manifest, partial, progress, cancellationToken);
            }
        }
        else
        {
            await DownloadSequentialResumableAsync(manifest, partial, progress, cancellationToken);
        }

        var verification = await FileHashVerifier.VerifyAsync(partial, manifest.Size, manifest.Sha256, cancellationToken);
        if (!verification.Valid)
        {
            // On a hash or size mismatch, both the .partial file and any segment files are deleted
            // so the next attempt starts from zero instead of resuming corrupt data.
            if (File.Exists(partial)) File.Delete(partial);
            DeleteSegmentFiles(partial);
            throw new InvalidDataException(verification.Message);
        }

        // The move overwrites any existing file at the destination; it only happens once the
        // .partial file has passed verification.
        File.Move(partial, destination, overwrite: true);
        DeleteSegmentFiles(partial);
        return destination;
    }

    private async Task<bool> SupportsByteRangesAsync(Uri url, long expectedSize, CancellationToken cancellationToken)
    {
        // Asks for byte 0 only, so the probe costs at most one byte of body even on a server that
        // supports ranges.
        using var request = new HttpRequestMessage(HttpMethod.Get, url) { Headers = { Range = new RangeHeaderValue(0, 0) } };
        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (response.StatusCode != HttpStatusCode.PartialContent) return false;
        var range = response.Content.Headers.ContentRange;
        // Only a 206 whose Content-Range is exactly 0-0 counts as range support; any other reply
        // sends the caller down the sequential path.
        if (range is not { From: 0, To: 0 }) return false;
        if (range.Length is { } reportedSize && reportedSize != expectedSize)
            throw new InvalidDataException($"A szerver által jelzett ISO-méret eltér a manifesttől ({reportedSize} != {expectedSize}).");
        return true;
    }

    private async Task DownloadParallelResumableAsync(ReleaseManifest manifest, string partial, IProgress<DownloadProgress>? progress, CancellationToken cancellationToken)
    {
        var segments = BuildSegments(manifest.Size);
        // Sums the bytes already on disk from earlier runs so progress starts where those runs
        // stopped; an oversized segment file is deleted and contributes nothing.
        long initialBytes = 0;
        foreach (var segment in segments)
        {
            var segmentPath = SegmentPath(partial, segment.Index);
            if (!File.Exists(segmentPath))
                continue;
            var length = new FileInfo(segmentPath).Length;
            if (length > segment.Length)
            {
                File.Delete(segmentPath);
                continue;
            }
            initialBytes += length;
        }

        var reporter = new ProgressReporter(progress, manifest.Size, initialBytes);
        reporter.Report(initialBytes, force: true);
        // WhenAll completes only after every segment task has finished, so no segment is still
        // being written when combining or fallback cleanup starts.
        await Task.WhenAll(segments.Select(segment =>
            DownloadSegmentAsync(manifest.DownloadUrl, partial, segment, reporter, cancellationToken)));

        await CombineSegmentsAsync(partial, segments, cancellationToken);
        reporter.Report(manifest.Size, force: true);
    }

    private async Task DownloadSegmentAsync(Uri url, string partial, Segment segment, ProgressReporter reporter, CancellationToken cancellationToken)
    {
        var segmentPath = SegmentPath(partial, segment.Index);
        // Resumes a segment from its current file length: a 3 MiB file in a segment starting at
        // offset 8 MiB requests from 11 MiB to the segment's inclusive End. A complete segment
        // makes no request.
        var existingLength = File.Exists(segmentPath) ? new FileInfo(segmentPath).Length : 0L;
        if (existingLength > segment.Length)
        {
            File.Delete(segmentPath);
            existingLength = 0;
        }
        if (existingLength == segment.Length) return;

        var requestStart = segment.Start + existingLength;
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Range = new RangeHeaderValue(requestStart, segment.End);
        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        // An error status is raised as it is, so the segment files stay for the next attempt.
        response.EnsureSuccessStatusCode();
        // A success status other than 206 means the server ignored the range; the dedicated
        // exception lets DownloadAsync switch to the sequential download.
        if (response.StatusCode != HttpStatusCode.PartialContent)
            throw new RangeNotSupportedException();
        var range = response.Content.Headers.ContentRange;
        // The returned range must match the requested start and end exactly, otherwise bytes would
        // be written at the wrong position in the segment.
        if (range is not { From: var rangeFrom, To: var rangeTo } || rangeFrom != requestStart || rangeTo != segment.End)
            throw new InvalidDataException("A szerver hibás HTTP Range választ adott.");

        var remaining = segment.Length - existingLength;
        if (response.Content.Headers.ContentLength is { } contentLength && contentLength != remaining)
            throw new InvalidDataException($"A részlet mérete eltér a várttól ({contentLength} != {remaining}).");

        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        // Create starts an empty segment, while Append continues after the bytes kept from an
        // earlier attempt.
        await using var target = new FileStream(segmentPath, existingLength == 0 ? FileMode.Create : FileMode.Append,
            FileAccess.Write, FileShare.None, BufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous);
        var buffer = new byte[BufferSize];
        long writtenThisRequest = 0;
        // Reads no more than the bytes still missing for this segment; a stream that ends early
        // throws, leaving the bytes written so far on disk for the next resume.
        while (writtenThisRequest < remaining)
        {
            var requested = (int)Math.Min(buffer.Length, remaining - writtenThisRequest);
            var read = await source.ReadAsync(buffer.AsMemory(0, requested), cancellationToken);
            if (read == 0)
                throw new EndOfStreamException("Az ISO részletének letöltése idő előtt megszakadt.");

            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            writtenThisRequest += read;
            reporter.Add(read);
        }
        await target.FlushAsync(cancellationToken);
    }

    private async Task DownloadSequentialResumableAsync(ReleaseManifest manifest, string partial, IProgress<DownloadProgress>? progress, CancellationToken cancellationToken)
    {
        // A .partial file larger than the manifest size cannot be a valid prefix, so it is
        // discarded and the download starts over.
        var existingLength = File.Exists(partial) ? new FileInfo(partial).Length : 0L;
        if (existingLength > manifest.Size)
        {
            File.Delete(partial);
            existingLength = 0;
        }

        var reporter = new ProgressReporter(progress, manifest.Size, existingLength);
        reporter.Report(existingLength, force: true);
        // A .partial file of full length needs no request; DownloadAsync's hash check then decides
        // whether it is kept.
        if (existingLength == manifest.Size) return;

        using var request = new HttpRequestMessage(HttpMethod.Get, manifest.DownloadUrl);
        // With no existing bytes a plain GET is sent; otherwise the inclusive range runs from the
        // first missing byte to the last byte of the file.
        if (existingLength > 0)
            request.Headers.Range = new RangeHeaderValue(existingLength, manifest.Size - 1);

        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        // A 200 reply to a range request carries the whole file; appending it would duplicate
        // data, so the partial file is deleted and the download restarts. An error status keeps
        // the partial for the next attempt.
        if (existingLength > 0 && response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.PartialContent)
        {
            // Releases the unused response before the new full request is sent.
            response.Dispose();
            File.Delete(partial);
            await DownloadSequentialFromStartAsync(manifest, partial, progress, cancellationToken);
            return;
        }

        response.EnsureSuccessStatusCode();
        var expectedContentLength = manifest.Size - existingLength;
        // Content-Length must equal the number of missing bytes, e.g. 100 MiB total with 30 MiB on
        // disk expects 70 MiB.
        if (response.Content.Headers.ContentLength is { } contentLength && contentLength != expectedContentLength)
            throw new InvalidDataException($"A szerver által jelzett ISO-méret eltér a várttól ({contentLength} != {expectedContentLength}).");
        await AppendResponseAsync(response, partial, existingLength, manifest.Size, reporter, cancellationToken);
    }

    private async Task DownloadSequentialFromStartAsync(ReleaseManifest manifest, string partial, IProgress<DownloadProgress>? progress, CancellationToken cancellationToken)
    {
        // A plain request without a Range header, used after a range request got a 200 reply; its
        // fresh reporter starts at zero bytes.
        using var response = await _httpClient.GetAsync(manifest.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentLength is { } contentLength && contentLength != manifest.Size)
            throw new InvalidDataException($"A szerver által jelzett ISO-méret eltér a manifesttől ({contentLength} != {manifest.Size}).");

        var reporter = new ProgressReporter(progress, manifest.Size, 0);
        await AppendResponseAsync(response, partial, 0, manifest.Size, reporter, cancellationToken);
    }

    /// <summary>
    /// Writes response bytes to the .partial file until the running total (existing plus new)
    /// reaches expectedTotal, never reading beyond it, then sends a final forced progress report.
    /// </summary>
    private static async Task AppendResponseAsync(HttpResponseMessage response, string partial, long existingLength, long expectedTotal, ProgressReporter reporter, CancellationToken cancellationToken)
    {
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using var target = new FileStream(partial, existingLength == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.None, BufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous);
        var buffer = new byte[BufferSize];
        long total = existingLength;
        while (total < expectedTotal)
        {
            var requested = (int)Math.Min(buffer.Length, expectedTotal - total);
            var read = await source.ReadAsync(buffer.AsMemory(0, requested), cancellationToken);
            if (read == 0)
                throw new EndOfStreamException("Az ISO letöltése idő előtt megszakadt.");

            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            total += read;
            reporter.Add(read);
        }
        await target.FlushAsync(cancellationToken);
        reporter.Report(total, force: true);
    }

    /// <summary>
    /// Splits the size into ParallelSegmentCount contiguous inclusive ranges, with the remainder
    /// spread one byte each over the first segments. For 10 bytes: lengths 3, 3, 2, 2 give ranges
    /// 0-2, 3-5, 6-7 and 8-9.
    /// </summary>
    private static IReadOnlyList<Segment> BuildSegments(long totalSize)
    {
        var result = new List<Segment>(ParallelSegmentCount);
        var baseLength = totalSize / ParallelSegmentCount;
        var remainder = totalSize % ParallelSegmentCount;
        long start = 0;
        for (var index = 0; index < ParallelSegmentCount; index++)
        {
            var length = baseLength + (index < remainder ? 1 : 0);
            var end = start + length - 1;
            result.Add(new Segment(index, start, end));
            start = end + 1;
        }
        return result;
    }

    /// <summary>
    /// Concatenates the segments in index order into a newly created .partial file; a missing
    /// segment or one of the wrong length throws before the hash check is reached.
    /// </summary>
    private static async Task CombineSegmentsAsync(string partial, IReadOnlyList<Segment> segments, CancellationToken cancellationToken)
    {
        await using var target = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous);
        foreach (var segment in segments)
        {
            var segmentPath = SegmentPath(partial, segment.Index);
            var segmentInfo = new FileInfo(segmentPath);
            if (!segmentInfo.Exists || segmentInfo.Length != segment.Length)
                throw new InvalidDataException("Az ISO egyik letöltött részlete hiányos.");

            await using var source = new FileStream(segmentPath, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous);
            await source.CopyToAsync(target, BufferSize, cancellationToken);
        }
        await target.FlushAsync(cancellationToken);
    }

    /// <summary>
    /// For example, index 1 gives the .partial path followed by ".segment01".
    /// </summary>
    private static string SegmentPath(string partial, int index) => $"{partial}.segment{index:D2}";

    private static void DeleteSegmentFiles(string partial)
    {
        for (var index = 0; index < ParallelSegmentCount; index++)
        {
            var path = SegmentPath(partial, index);
            if (File.Exists(path)) File.Delete(path);
        }
    }

    /// <summary>
    /// Start and End are inclusive byte offsets, so a segment from 0 to 2 has Length 3.
    /// </summary>
    private sealed record Segment(int Index, long Start, long End)
    {
        public long Length => End - Start + 1;
    }

    private sealed class RangeNotSupportedException : Exception;

    /// <summary>
    /// One instance is shared by all concurrent segment tasks, so the counters are changed through
    /// Interlocked. _bytes counts total progress including resumed bytes, while _downloadedThisRun
    /// counts only bytes fetched since construction and drives the speed.
    /// </summary>
    private sealed class ProgressReporter
    {
        private IProgress<DownloadProgress>? _progress;
        private long _totalBytes;
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
        private long _bytes;
        private long _downloadedThisRun;
        private long _lastReportMilliseconds;

        public ProgressReporter(IProgress<DownloadProgress>? progress, long totalBytes, long initialBytes)
        {
            _progress = progress;
            _totalBytes = totalBytes;
            _bytes = initialBytes;
            // Starting at -1000 lets the first unforced report pass the 250 ms throttle
            // immediately.
            _lastReportMilliseconds = -1000;
        }

        public void Add(int count)
        {
            Interlocked.Add(ref _bytes, count);
            Interlocked.Add(ref _downloadedThisRun, count);
            Report(Interlocked.Read(ref _bytes));
        }

        public void Report(long bytes, bool force = false)
        {
            if (_progress is null) return;
            var now = _stopwatch.ElapsedMilliseconds;
            var previous = Interlocked.Read(ref _lastReportMilliseconds);
            // Unforced reports are limited to one per 250 ms; the compare-exchange lets only one
            // of several concurrent callers claim a given slot, while forced reports bypass both
            // checks.
            if (!force && now - previous < 250) return;
            if (Interlocked.CompareExchange(ref _lastReportMilliseconds, now, previous) != previous && !force) return;

            var elapsed = Math.Max(_stopwatch.Elapsed.TotalSeconds, 0.001);
            // Speed is bytes fetched in this run divided by elapsed seconds, e.g. 40 MiB in 8 s
            // gives 5 MiB/s; with 100 MiB left, remaining is 20 s. Remaining stays null while
            // speed is at most 1 byte per second and the download is unfinished.
            var speed = Interlocked.Read(ref _downloadedThisRun) / elapsed;
            TimeSpan? remaining = null;
            if (speed > 1 && bytes < _totalBytes)
                remaining = TimeSpan.FromSeconds((_totalBytes - bytes) / speed);
            else if (bytes >= _totalBytes)
                remaining = TimeSpan.Zero;

            _progress.Report(new DownloadProgress(bytes, _totalBytes) { BytesPerSecond = speed, EstimatedRemaining = remaining });
        }
    }
}
