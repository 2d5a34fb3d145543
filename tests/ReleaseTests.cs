/*
 * Tests of the release pipeline, each run against a fresh Workspace or against the signing,
 * manifest and path helpers on their own. The release tests export the project and build one or
 * more releases. They then check what lands in the output folder (the manifest and its archived
 * copy, the signature, content-addressed blobs, delta packs) and in the state folder. TwoReleases
 * is the shared setup: it builds release 1, changes a file of the levels pack, then builds release
 * 2.
 */
using System.Security.Cryptography;
using Zenronor.Patch.Core;

public class ReleaseTests
{
    /// Release 1, then release 2 after a change in the levels pack.
    static (PublishResult First, PublishResult Second) TwoReleases(Workspace ws)
    {
        var first = ws.Release("first");
        // A new file under levels/ changes the levels content pack and nothing else, so release 2
        // has exactly one changed pack to ship as a delta.
        ws.Write("project/levels/b.tres", "new level\n");
        return (first, ws.Release("second"));
    }

    [Fact]
    public void Build_signs_the_release_and_ships_a_changed_pack_as_a_delta()
    {
        using var ws = new Workspace();
        var (first, second) = TwoReleases(ws);
        // The same private-key PEM is handed to VerifySha256 below, so verification here works
        // from the private key's text.
        var key = File.ReadAllText(ws.P("key.pem"));

        var manifest = File.ReadAllBytes(ws.P("out/manifest.json"));
        Assert.Equal(2, Manifest.Parse(manifest).Release);
        // The live manifest is also archived byte for byte under releases/, named by its release
        // number padded to five digits (2 becomes 00002).
        Assert.Equal(manifest, File.ReadAllBytes(ws.P("out/releases/00002.json")));
        // The signature covers the SHA-256 of the exact manifest bytes and is stored as text in
        // manifest.sig.
        Assert.True(ManifestSigner.VerifySha256(Hashing.Sha256(manifest), File.ReadAllText(ws.P("out/manifest.sig")), key));
        Assert.True(File.Exists(ws.P("out/" + Setup.SetupName)));
        // Blobs are stored under a path derived from each file's hash, and release 1's blobs are
        // still present after release 2.
        Assert.All(first.Manifest.Files, f => Assert.True(File.Exists(ws.P("out/" + Hashing.BlobPath(f.Sha256)))));
        // Each pack has a companion .sig entry whose blob holds the signature text over that
        // pack's hash.
        var levelsSig = first.Manifest.Find("content/levels.pck.sig")!;
        Assert.True(ManifestSigner.VerifySha256(first.Manifest.Find("content/levels.pck")!.Sha256,
            File.ReadAllText(ws.P("out/" + Hashing.BlobPath(levelsSig.Sha256))), key));
        // The state folder keeps per-release content fingerprints that name the levels pack.
        Assert.Contains("\"levels\"", File.ReadAllText(ws.P("state/releases/00001/content-fingerprints.json")));

        // The delta pack's path takes the padded release number: release 2 gives
        // content/patches/00002.pck.
        Assert.Equal("content/patches/00002.pck", second.DeltaPack);
        // The full levels pack entry is carried over from release 1 unchanged, so the change
        // reaches clients only through the patch.
        Assert.Equal(first.Manifest.Find("content/levels.pck"), second.Manifest.Find("content/levels.pck"));
        var patch = second.Manifest.Find("content/patches/00002.pck")!;
        // The patch holds only the file that changed between the releases.
        Assert.Equal(["levels/b.tres"], GodotPck.Read(ws.P("out/" + Hashing.BlobPath(patch.Sha256))).Select(e => e.Path));
        Assert.NotNull(second.Manifest.Find("content/patches/00002.pck.sig"));
    }

    [Fact]
    public void A_later_release_keeps_the_earlier_delta_packs_under_the_configured_extension()
    {
        // The extension flows into both PackExtension and the DeltaPacks glob, so patches are
        // named with it as well.
        using var ws = new Workspace(packExtension: ".zenronor");
        TwoReleases(ws);
        ws.Write("project/levels/c.tres", "third level\n");
        var third = ws.Release("third");

        // Release 2's patch is still listed in release 3, so delta packs accumulate across
        // releases.
        Assert.NotNull(third.Manifest.Find("content/patches/00002.zenronor"));
        Assert.NotNull(third.Manifest.Find("content/patches/00003.zenronor"));
    }

    [Fact]
    public void Rollback_republishes_an_earlier_release_under_a_new_number()
    {
        using var ws = new Workspace();
        var (first, _) = TwoReleases(ws);

        // Rollback takes the number of the release whose file set is republished.
        var rollback = new ReleaseBuilder(ws.Config, ws.Log.Enqueue).Rollback(1);

        // The rollback takes the next free number after the two built releases.
        Assert.Equal(3, rollback.Manifest.Release);
        // Both lists are sorted by path so only the file sets are compared, not their order.
        Assert.Equal(first.Manifest.Files.OrderBy(f => f.Path), rollback.Manifest.Files.OrderBy(f => f.Path));
        Assert.Equal(rollback.Manifest.ToBytes(), File.ReadAllBytes(ws.P("out/manifest.json")));
        Assert.True(File.Exists(ws.P("state/releases/00003/content-fingerprints.json")));
        // The pack's state file name comes from its path with the slash replaced:
        // content/levels.pck gives content__levels.pck.json.
        Assert.True(File.Exists(ws.P("state/releases/00003/packs/content__levels.pck.json")));
        // Rolling back to a release that was never built throws InvalidDataException.
        Assert.Throws<InvalidDataException>(() => new ReleaseBuilder(ws.Config, ws.Log.Enqueue).Rollback(9));
    }

    [Fact]
    public void A_signature_verifies_only_for_its_own_hash_and_key()
    {
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256).ExportECPrivateKeyPem();
        var other = ECDsa.Create(ECCurve.NamedCurves.nistP256).ExportECPrivateKeyPem();
        var sha = Hashing.Sha256("pack"u8.ToArray());
        var signature = ManifestSigner.SignSha256(sha, key);

        Assert.True(ManifestSigner.VerifySha256(sha, signature, key));
        Assert.False(ManifestSigner.VerifySha256(sha, signature, other));
        Assert.False(ManifestSigner.VerifySha256(Hashing.Sha256("other"u8.ToArray()), signature, key));
        // A malformed signature makes VerifySha256 return false rather than throw.
        Assert.False(ManifestSigner.VerifySha256(sha, "not base64!", key));
    }

    [Fact]
    public void Manifest_round_trips_and_validation_refuses_bad_entries()
    {
        // Sixty-four lower-case hex characters match the length of a SHA-256 hex digest.
        var sha = new string('a', 64);
        // Each manifest built here names Game.exe as its launch file.
        Manifest With(params ManifestFile[] files) => new() { Release = 4, Notes = "n", Launch = "Game.exe", Files = [.. files] };
        var good = With(new ManifestFile("Game.exe", 3, sha), new ManifestFile("content/a.pck", 0, sha));

        good.Validate();
        var back = Manifest.Parse(good.ToBytes());
        Assert.Equal(good.Files, back.Files);
        // Serializing the parsed manifest again gives the same bytes.
        Assert.Equal(good.ToBytes(), back.ToBytes());

        // Each invalid case is rejected: a parent segment, paths that differ only in case, a hash
        // that is too short and upper case, a negative size, and a launch file the manifest does
        // not list.
        Assert.Throws<InvalidDataException>(() => With(new ManifestFile("../Game.exe", 3, sha)).Validate());
        Assert.Throws<InvalidDataException>(() => With(new ManifestFile("Game.exe", 3, sha), new ManifestFile("game.EXE", 3, sha)).Validate());
        Assert.Throws<InvalidDataException>(() => With(new ManifestFile("Game.exe", 3, "ABC")).Validate());
        Assert.Throws<InvalidDataException>(() => With(new ManifestFile("Game.exe", -1, sha)).Validate());
        Assert.Throws<InvalidDataException>(() => With(new ManifestFile("Other.exe", 3, sha)).Validate());
        Assert.Throws<InvalidDataException>(() => Manifest.Parse("{ not json"u8.ToArray()));
    }

    /// <summary>
    /// The rejected forms are a parent segment, an empty segment, a rooted path, a backslash, a
    /// drive-style colon and a newline.
    /// </summary>
    [Theory]
    [InlineData("../x")]
    [InlineData("a//b")]
    [InlineData("/etc/passwd")]
    [InlineData("a\\b")]
    [InlineData("c:x")]
    [InlineData("a\nb")]
    public void ToLocal_refuses_a_path_that_could_leave_its_folder(string rel) =>
        Assert.Throws<InvalidDataException>(() => PathRules.ToLocal("/tmp/out", rel));
}
