/*
 * Tests Signed.Catalog against catalogs from a sandbox that holds two Alpha releases. A valid
 * signature verifies, while a flipped signature bit or a key on another curve is refused. Each
 * catalog rule is broken in a copy that is signed again, so only the rule fails and not the
 * envelope signature. Contract.SemVer's ordering of stable x.y.z versions and Contract.Parse's
 * strictness on repeated, extra or mistyped properties and on a null document are covered too.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace DorvoTix.Tests;

/// <summary>Signatures, signed catalogs and the strict document rules under them.</summary>
public class TrustTests
{
    static Sandbox Published()
    {
        var sandbox = new Sandbox();
        sandbox.Release(Sandbox.Alpha, "1.0.0", ("Alpha.clap", Sandbox.Text("one")));
        sandbox.Release(Sandbox.Alpha, "1.1.0", ("Alpha.clap", Sandbox.Text("two")));
        return sandbox;
    }

    [Fact]
    public void PublisherSignatureVerifiesAndATamperedOneDoesNot()
    {
        using var sandbox = Published();
        var home = sandbox.Home;
        var p = home.Product(Sandbox.Alpha);
        var raw = File.ReadAllBytes(sandbox.FeedCatalog(Sandbox.Alpha));
        Assert.Equal("1.1.0", Signed.Catalog(raw, p, home.Publisher).Latest);

        var envelope = Contract.Parse<Envelope>(raw);
        var signature = Convert.FromBase64String(envelope.Signature);
        // Flips one bit in byte 10 of the fixed-length r and s signature.
        signature[10] ^= 1;
        var tampered = JsonSerializer.SerializeToUtf8Bytes(envelope with { Signature = Convert.ToBase64String(signature) }, Contract.Json);
        Assert.Equal("Publisher signature did not verify.", Sandbox.Refused(() => Signed.Catalog(tampered, p, home.Publisher)));
    }

    [Fact]
    public void AKeyOnAnotherCurveIsRefused()
    {
        using var sandbox = Published();
        var generator = GeneratorUtilities.GetKeyPairGenerator("EC");
        // A P-384 key put under the release key's id is refused by the curve check with its own
        // message.
        generator.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP384r1, new SecureRandom()));
        var pem = new StringWriter();
        new PemWriter(pem).WriteObject(generator.GenerateKeyPair().Public);
        // The verifier maps key ids to PEM public keys.
        var verifier = new P256Verifier(new() { [sandbox.ReleaseKeyId] = pem.ToString() });
        var raw = File.ReadAllBytes(sandbox.FeedCatalog(Sandbox.Alpha));
        Assert.Equal("Not a P-256 publisher key.", Sandbox.Refused(() => Signed.Catalog(raw, sandbox.Home.Product(Sandbox.Alpha), verifier)));
    }

    [Theory]
    [InlineData("expired", "Invalid, expired or wrong-product release catalog.")]
    [InlineData("wrong product", "Invalid, expired or wrong-product release catalog.")]
    [InlineData("repeated version", "Invalid release metadata.")]
    [InlineData("package path not from digest", "Invalid release metadata.")]
    [InlineData("package signature", "Publisher signature did not verify.")]
    [InlineData("latest missing", "Latest version is missing.")]
    public void CatalogRules(string fault, string message)
    {
        using var sandbox = Published();
        // Resign signs the edited catalog again, so each case fails on its rule and not on the
        // envelope signature.
        var raw = sandbox.Resign(Sandbox.Alpha, catalog =>
        {
            var releases = catalog["releases"]!.AsArray();
            var first = releases[0]!.AsObject();
            switch (fault)
            {
                // Expiry is one minute in the past, in round-trip ISO 8601 form.
                case "expired": catalog["expires"] = DateTimeOffset.UtcNow.AddMinutes(-1).ToString("o"); break;
                case "wrong product": catalog["product"] = "audio.galdevel.beta"; break;
                case "repeated version": releases[1]!["version"] = "1.0.0"; break;
                case "package path not from digest": first["package"] = "packages/other.zip"; break;
                // A changed byte count still gets through the re-signed envelope but fails a
                // further signature that covers that release's fields.
                case "package signature": first["bytes"] = (long)first["bytes"]! + 1; break;
                // latest names 1.2.0, which no listed release has.
                case "latest missing": catalog["latest"] = "1.2.0"; break;
            }
        });
        var home = sandbox.Home;
        Assert.Equal(message, Sandbox.Refused(() => Signed.Catalog(raw, home.Product(Sandbox.Alpha), home.Publisher)));
        // With fresh: false the expired catalog still verifies and yields both releases.
        if (fault == "expired") Assert.Equal(2, Signed.Catalog(raw, home.Product(Sandbox.Alpha), home.Publisher, fresh: false).Releases.Length);
    }

    [Fact]
    public void SemVerOrdersNumericallyAndRefusesOtherForms()
    {
        // Components compare as numbers, so 1.10.0 is above 1.9.0, where plain string order would
        // put it below.
        Assert.True(Contract.SemVer("1.10.0") > Contract.SemVer("1.9.0"));
        // A leading zero, a prerelease tag and a two-part version are all refused.
        foreach (var bad in new[] { "1.02.0", "1.0.0-beta", "1.0" })
            Assert.Equal("Expected a stable x.y.z version.", Sandbox.Refused(() => Contract.SemVer(bad)));
    }

    [Fact]
    public void JsonIsStrict()
    {
        // Names that differ only in case count as duplicates.
        Assert.Equal("Duplicate JSON property.", Sandbox.Refused(() => Contract.Parse<Intent>(Sandbox.Text("""{"version":"1.0.0","pin":true,"Pin":false}"""))));
        // An unknown property and a string where a number is expected throw JsonException, while a
        // null document gets its own message.
        Assert.Throws<JsonException>(() => Contract.Parse<Intent>(Sandbox.Text("""{"version":"1.0.0","pin":true,"extra":1}""")));
        Assert.Throws<JsonException>(() => Contract.Parse<Licence>(Sandbox.Text("""{"schema":"1","product":"a.b","device":"d","licenceId":"l"}""")));
        Assert.Equal("Empty document.", Sandbox.Refused(() => Contract.Parse<Intent>(Sandbox.Text("null"))));
    }
}
