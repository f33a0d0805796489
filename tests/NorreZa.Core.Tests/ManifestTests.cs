/*
 * Covers the JSON parsers, validators and canonical payloads for three manifest kinds: release
 * ISO, GPT slot and GPT factory. Each class builds manifest JSON from an interpolated raw string
 * and parses it. It then checks that Validate returns no errors against updater version 1.0.0, and
 * that CanonicalPayload gives the expected newline-separated key=value text. Parser refusals throw
 * InvalidDataException, while validator refusals come back as a list of messages whose order the
 * tests pin down.
 */
using System.Text;

namespace NorreZa.Core.Tests;

public class ReleaseManifestTests
{
    private static readonly string Signature = Convert.ToBase64String(new byte[256]);

    /// <summary>
    /// The defaults give a valid manifest: an HTTPS URL, a 128 MiB size and an uppercase
    /// 64-character hash. The extra argument is spliced in before the closing brace to add fields.
    /// </summary>
    private static string Json(string extra = "", string url = "https://cdn.test/galviren-lite-1.2.0.iso", long size = 128L * 1024 * 1024) => $$"""
        {"format":1,"edition":"lite","version":"1.2.0","file_name":"galviren-lite-1.2.0.iso","download_url":"{{url}}",
         "size":{{size}},"sha256":"{{new string('A', 64)}}","minimum_updater_version":"1.0.0",
         "signature_algorithm":"RSA-PSS-SHA256","signature":"{{Signature}}"{{extra}}}
        """;

    [Fact]
    public void ParsedManifestValidatesAndGivesCanonicalPayload()
    {
        var manifest = ReleaseManifestParser.Parse(Json());

        Assert.Empty(ReleaseManifestValidator.Validate(manifest, new Version(1, 0, 0)));
        // The payload lists every field except signature, in fixed order, one key=value per line
        // each ending in a newline. The hash comes out lowercased, and 128 MiB appears as
        // 134217728.
        Assert.Equal(
            "format=1\nedition=lite\nversion=1.2.0\nfile_name=galviren-lite-1.2.0.iso\ndownload_url=https://cdn.test/galviren-lite-1.2.0.iso\n" +
            $"size=134217728\nsha256={new string('a', 64)}\nminimum_updater_version=1.0.0\nsignature_algorithm=RSA-PSS-SHA256\n",
            Encoding.UTF8.GetString(manifest.CanonicalPayload()));
    }

    [Fact]
    public void UnknownFieldAndWrongTypesAreRejected()
    {
        // An extra channel field is rejected by name, a quoted format value fails the type check,
        // and a JSON array in place of an object is refused.
        Assert.Contains("channel", Assert.Throws<InvalidDataException>(() => ReleaseManifestParser.Parse(Json(",\"channel\":\"beta\""))).Message);
        Assert.Throws<InvalidDataException>(() => ReleaseManifestParser.Parse(Json().Replace("\"format\":1", "\"format\":\"1\"")));
        Assert.Throws<InvalidDataException>(() => ReleaseManifestParser.Parse("[]"));
    }

    [Fact]
    public void ValidatorCollectsEveryBrokenRule()
    {
        // Starts from a valid parse and breaks six rules at once; the validator must report all of
        // them, in its own order rather than the order of the with block.
        var manifest = ReleaseManifestParser.Parse(Json(url: "http://cdn.test/x.iso", size: 1024)) with
        {
            Version = "1.02.0",
            FileName = "../galviren.iso",
            MinimumUpdaterVersion = "9.0.0",
            SignatureBase64 = "not base64!"
        };

        var errors = ReleaseManifestValidator.Validate(manifest, new Version(1, 0, 0));

        // The asserted order is version, minimum updater, size, file name, HTTPS, then Base64
        // signature.
        Assert.Equal(
            ["A kiadás verziója érvénytelen.", "A kiadáshoz legalább DradaDex 9.0.0 szükséges.", "Az ISO megadott mérete túl kicsi.",
             "Az ISO fájlneve érvénytelen.", "Az ISO csak HTTPS-kapcsolaton tölthető le.", "A manifest aláírása nem Base64 adat."],
            errors);
    }
}

public class GptSlotManifestTests
{
    private static readonly string Signature = Convert.ToBase64String(new byte[256]);
    private const long GiB = 1024L * 1024 * 1024;

    /// <summary>
    /// Format 3 chunked slot manifest with a 1 GiB slot; the artifact can be replaced to hit the
    /// unsupported-type rule.
    /// </summary>
    private static string Chunked(string artifact = GptSlotManifest.CurrentArtifact) => $$"""
        {"format":3,"edition":"lite","version":"2.0.0","layout":"gpt-ab-v1","artifact":"{{artifact}}","slot_size":{{GiB}},
         "chunk_index_url":"https://cdn.test/index.json","chunk_index_size":2048,"chunk_index_sha256":"{{new string('B', 64)}}",
         "minimum_updater_version":"1.0.0","signature_algorithm":"RSA-PSS-SHA256","signature":"{{Signature}}"}
        """;

    [Fact]
    public void ChunkedAndLegacyManifestsParseValidateAndSign()
    {
        var chunked = GptSlotManifestParser.Parse(Chunked());
        var legacy = GptSlotManifestParser.Parse($$"""
            {"format":2,"edition":"lite","version":"2.0.0","layout":"gpt-ab-v1","file_name":"slot.img","download_url":"https://cdn.test/slot.img",
             "size":{{GiB}},"sha256":"{{new string('c', 64)}}","slot_size":{{GiB}},"minimum_updater_version":"1.0.0",
             "signature_algorithm":"RSA-PSS-SHA256","signature":"{{Signature}}"}
            """);

        Assert.True(chunked.IsChunked);
        Assert.Empty(GptSlotManifestValidator.Validate(chunked, new Version(1, 0, 0)));
        // The index hash is lowercased in the payload, and the chunked form omits the file_name
        // line.
        Assert.Contains("chunk_index_sha256=" + new string('b', 64) + "\n", Encoding.UTF8.GetString(chunked.CanonicalPayload()));
        Assert.DoesNotContain("file_name=", Encoding.UTF8.GetString(chunked.CanonicalPayload()));
        Assert.False(legacy.IsChunked);
        Assert.Empty(GptSlotManifestValidator.Validate(legacy, new Version(1, 0, 0)));
        // The legacy payload puts format, edition, version and layout first, then file_name.
        Assert.StartsWith("format=2\nedition=lite\nversion=2.0.0\nlayout=gpt-ab-v1\nfile_name=slot.img\n", Encoding.UTF8.GetString(legacy.CanonicalPayload()));
    }

    [Fact]
    public void ManifestOutsideTheRulesIsRefused()
    {
        // The slot parser does not accept format 4. The second input adds a size field and renames
        // slot_size with a capital S, and it must also fail to parse.
        Assert.Throws<InvalidDataException>(() => GptSlotManifestParser.Parse(Chunked().Replace("\"format\":3", "\"format\":4")));
        Assert.Throws<InvalidDataException>(() => GptSlotManifestParser.Parse(Chunked().Replace("\"slot_size\"", "\"size\":1,\"Slot_size\"")));

        // Two broken rules give two messages: slot size first, then artifact type.
        var errors = GptSlotManifestValidator.Validate(GptSlotManifestParser.Parse(Chunked("other")) with { SlotSize = GiB + 1 }, new Version(1, 0, 0));

        Assert.Equal(["A GPT A/B cél-slot mérete érvénytelen.", "A GPT A/B chunkolt artifact típusa nem támogatott."], errors);
    }
}

public class GptFactoryManifestTests
{
    private static readonly string Signature = Convert.ToBase64String(new byte[256]);
    private const long Size = 4L * 1024 * 1024 * 1024;

    /// <summary>
    /// Format and artifact vary, and location supplies either download_url or the three chunk index
    /// fields as raw JSON.
    /// </summary>
    private static string Json(int format, string artifact, string location) => $$"""
        {"format":{{format}},"edition":"lite","version":"2.0.0","layout":"gpt-ab-v1","artifact":"{{artifact}}","file_name":"factory.img",
         "size":{{Size}},"sha256":"{{new string('d', 64)}}",{{location}},"minimum_updater_version":"1.0.0",
         "signature_algorithm":"RSA-PSS-SHA256","signature":"{{Signature}}"}
        """;

    [Fact]
    public void Format3And4ParseValidateAndSign()
    {
        var legacy = GptFactoryManifestParser.Parse(Json(3, GptFactoryManifest.LegacyArtifact, "\"download_url\":\"https://cdn.test/factory.img\""));
        var chunked = GptFactoryManifestParser.Parse(Json(4, GptFactoryManifest.CurrentArtifact,
            $"\"chunk_index_url\":\"https://cdn.test/index.json\",\"chunk_index_size\":4096,\"chunk_index_sha256\":\"{new string('e', 64)}\""));

        Assert.Empty(GptFactoryManifestValidator.Validate(legacy, new Version(1, 0, 0)));
        Assert.Empty(GptFactoryManifestValidator.Validate(chunked, new Version(1, 0, 0)));
        Assert.Contains("download_url=https://cdn.test/factory.img\n", Encoding.UTF8.GetString(legacy.CanonicalPayload()));
        // In the chunked payload the image size and hash come first, followed by the chunk index
        // URL and size.
        Assert.Contains($"size={Size}\nsha256={new string('d', 64)}\nchunk_index_url=https://cdn.test/index.json\nchunk_index_size=4096\n",
            Encoding.UTF8.GetString(chunked.CanonicalPayload()));
        Assert.True(chunked.IsChunked);
    }

    [Fact]
    public void FactoryManifestOutsideTheRulesIsRefused()
    {
        // Format 4 with the legacy artifact, an HTTP index URL, a zero size and a three-character
        // hash; the validator must report all four, in the asserted order.
        var chunked = GptFactoryManifestParser.Parse(Json(4, GptFactoryManifest.LegacyArtifact,
            "\"chunk_index_url\":\"http://cdn.test/index.json\",\"chunk_index_size\":0,\"chunk_index_sha256\":\"xyz\""));

        Assert.Equal(
            ["A GPT factory chunkolt artifact típusa nem támogatott.", "A GPT factory chunk index csak HTTPS-kapcsolaton tölthető le.",
             "A GPT factory chunk index mérete érvénytelen.", "A GPT factory chunk index SHA-256 értéke érvénytelen."],
            GptFactoryManifestValidator.Validate(chunked, new Version(1, 0, 0)));
        // An unknown artifact combined with slot_size in format 3, or with download_url in format
        // 4, makes parsing throw.
        Assert.Throws<InvalidDataException>(() => GptFactoryManifestParser.Parse(Json(3, "x", "\"download_url\":\"https://a/b\",\"slot_size\":1")));
        Assert.Throws<InvalidDataException>(() => GptFactoryManifestParser.Parse(Json(4, "x", "\"download_url\":\"https://a/b\"")));
    }
}
