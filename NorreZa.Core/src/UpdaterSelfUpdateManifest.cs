/*
 * Holds the fields of an updater self-update manifest and turns every field except SignatureBase64
 * into fixed-order key=value lines, returned as UTF-8 bytes.
 */
using System;
using System.Text;

namespace NorreZa.Core;

public sealed record UpdaterSelfUpdateManifest(
    int Format,
    string Product,
    string Version,
    string FileName,
    Uri DownloadUrl,
    long Size,
    string Sha256,
    string Platform,
    string SignatureAlgorithm,
    string SignatureBase64)
{
    public byte[] CanonicalPayload()
    {
        // The trailing empty entry makes Join end the text with a newline, so the result ends with
        // "signature_algorithm=...\n".
        var lines = new[]
        {
            $"format={Format}",
            $"product={Product}",
            $"version={Version}",
            $"file_name={FileName}",
            $"download_url={DownloadUrl.AbsoluteUri}",
            $"size={Size}",
            $"sha256={Sha256}",
            $"platform={Platform}",
            $"signature_algorithm={SignatureAlgorithm}",
            string.Empty,
        };
        return Encoding.UTF8.GetBytes(string.Join('\n', lines));
    }
}
