/*
 * Tests of the licence rules in LicenseCore that run without the licence server: no activation or
 * trial request before the terms are accepted, rejection of malformed and foreign-signed tokens,
 * key normalisation, the English wording of server messages and which systems still need binding.
 * No key and no valid token are made here.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using JallaLin.Core;
using Xunit;

namespace JallaLin.Tests;

/// <summary>
/// LicenseCore's terms flag, LastRequest, test state and the Lang language are shared statics, so
/// this class sits in the "env" collection.
/// </summary>
[Collection("env")]
public class LicenseTests
{
    [Fact]
    public async Task ActivationAndTrialAreRefusedBeforeAnyRequestWithoutTerms()
    {
        TestData.Use();
        LicenseCore.SetTermsAccepted(false);
        // Clears any request left behind by another test, so the null check below proves that no
        // request was built at all.
        LicenseCore.LastRequest = default;
        var a = await Assert.ThrowsAsync<InvalidOperationException>(() => LicenseCore.ActivateAsync("abcde-fghij-klmno-pqrst-uvwxy"));
        var t = await Assert.ThrowsAsync<InvalidOperationException>(() => LicenseCore.StartTrialAsync("it@contoso.example"));
        Assert.Contains("AGB", a.Message);
        Assert.Contains("AGB", t.Message);
        Assert.Null(LicenseCore.LastRequest.Item1);
    }

    [Fact]
    public async Task ActivationWithTermsReportsUnreachableServer()
    {
        Lang.Init("de");
        TestData.Use();
        LicenseCore.SetTermsAccepted(true);
        try
        {
            // Expects the server to be unreachable where the tests run. LastRequest still records
            // the action and the JSON body that would have been sent, and the body carries "agb":
            // true.
            var e = await Assert.ThrowsAsync<InvalidOperationException>(() => LicenseCore.ActivateAsync("abcde-fghij-klmno-pqrst-uvwxy"));
            Assert.StartsWith("Der Lizenzserver ist nicht erreichbar", e.Message);
            Assert.Equal("activate", LicenseCore.LastRequest.Item1);
            Assert.True(JsonNode.Parse(LicenseCore.LastRequest.Item2)!["agb"]!.GetValue<bool>());
        }
        finally { LicenseCore.SetTermsAccepted(false); }
    }

    [Theory]
    [InlineData("nur-ein-teil")]
    [InlineData("a.b.c")]
    public void MalformedTokenIsAnInvalidLicense(string token)
    {
        var s = LicenseCore.Verify(token);
        Assert.Equal((LicenseCore.Kind.License, false, "Format"), (s.Kind, s.Valid, s.Message));
    }

    [Fact]
    public void TokenSignedWithAnotherKeyIsRejected()
    {
        Lang.Init("de");
        // A fresh P-256 key that is not the product's. The payload is otherwise plausible (this
        // device, a far-off expiry), so only the signature can fail.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var payload = Encoding.UTF8.GetBytes(new JsonObject
        {
            ["typ"] = "trial", ["prod"] = "alnolia-cleaner", ["dev"] = LicenseCore.DeviceId, ["cust"] = "Contoso AG", ["exp"] = "2099-01-01",
        }.ToJsonString());
        var sig = key.SignData(payload, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        // base64url without padding, as the token format uses.
        static string B64U(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var s = LicenseCore.Verify(B64U(payload) + "." + B64U(sig));
        // Kind is still read from "typ", but Customer stays empty because nothing else from the
        // unverified payload is taken over.
        Assert.Equal((LicenseCore.Kind.Trial, false, "Signatur ungültig"), (s.Kind, s.Valid, s.Message));
        Assert.Equal("", s.Customer);
    }

    /// <summary>
    /// Separators and non-ASCII letters are dropped, letters are upper-cased and the rest is
    /// grouped in fives: "ab-ä1cdefg" becomes AB1CDEFG and then AB1CD-EFG.
    /// </summary>
    [Theory]
    [InlineData(" abcde fghij-klmno_pqrst uvwxy ", "ABCDE-FGHIJ-KLMNO-PQRST-UVWXY")]
    [InlineData("ab-ä1cdefg", "AB1CD-EFG")]
    [InlineData(" - ", "")]
    [InlineData(null, "")]
    public void NormalizeKeyGroupsAsciiLettersAndDigits(string? key, string expected)
        => Assert.Equal(expected, LicenseCore.NormalizeKey(key));

    [Theory]
    [InlineData("Die Lizenz ist am 01.01.2026 abgelaufen.", "The license expired on 01.01.2026.")]
    [InlineData("Bitte zuerst die AGB akzeptieren.", "Please accept the terms and conditions first.")]
    [InlineData("Die Testversion enthält keine Clients – für Clients bitte eine Lizenz erwerben.",
        "The trial does not include clients – please purchase a license for clients.")]
    [InlineData("Unbekannte Meldung vom Server.", "The license server rejected the request: Unbekannte Meldung vom Server.")]
    public void ServerTextInEnglish(string de, string en)
    {
        // In English, known server messages are translated with their date kept, and unknown ones
        // are wrapped in a prefix. Back in German, the text comes back unchanged.
        Lang.Init("en");
        try { Assert.Equal(en, LicenseCore.ServerText(de)); }
        finally { Lang.Init("de"); }
        Assert.Equal(de, LicenseCore.ServerText(de));
    }

    [Fact]
    public void UnboundListsOnlyUnclaimedSystemsOfAPerServerLicence()
    {
        // The two names differ in case and in a trailing dot. ServerId("a.corp.local") still
        // covers "A.Corp.Local.", so only b is left unbound.
        string[] fqdns = ["A.Corp.Local.", "b.corp.local"];
        try
        {
            LicenseCore.SetForTest(new LicenseCore.State { Kind = LicenseCore.Kind.License, Valid = true });
            // A licence that is not per server needs no binding, so nothing is listed.
            Assert.Empty(LicenseCore.Unbound(fqdns, f => f));
            LicenseCore.SetForTest(new LicenseCore.State { Kind = LicenseCore.Kind.License, Valid = true, PerServer = true, MaxDevices = 5,
                Servers = { LicenseCore.ServerId("a.corp.local") } });
            Assert.Equal(["b.corp.local"], LicenseCore.Unbound(fqdns, f => f));
            // When the third argument returns true for every entry, both systems are listed again.
            Assert.Equal(fqdns, LicenseCore.Unbound(fqdns, f => f, _ => true));
        }
        finally { LicenseCore.SetForTest(null!); }
    }
}
