/*
 * Integration tests that start the app once and call it over real HTTP and HTTPS. They cover
 * health and info, the kept localhost certificate, CORS preflight, the certificate list, and /sign
 * with its success and error answers. ServerFixture builds the app through Program.BuildApp and
 * starts it. The "Server" collection shares that one instance with every test class that joins it.
 * Tests that need certificates create them through StoredCertificate in a using, so each lives
 * only for its test.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;

namespace Assinador.Tests;

/// <summary>Starts the server that Main starts, once, on its fixed ports 5055 and 5056.</summary>
public sealed class ServerFixture : IAsyncLifetime
{
    /// <summary>
    /// Built when xUnit constructs the fixture, but not listening until InitializeAsync runs,
    /// before the first test of the collection.
    /// </summary>
    public WebApplication App { get; } = Program.BuildApp(Array.Empty<string>());

    public HttpClient Http { get; } = new() { BaseAddress = new Uri("http://127.0.0.1:5055") };

    public Task InitializeAsync() => App.StartAsync();

    /// <summary>
    /// The host is stopped before it is disposed, so its listeners close before its services are
    /// released.
    /// </summary>
    public async Task DisposeAsync()
    {
        Http.Dispose();
        await App.StopAsync();
        await App.DisposeAsync();
    }
}

/// <summary>
/// DisableParallelization runs this collection while no other test collection runs.
/// </summary>
[CollectionDefinition("Server", DisableParallelization = true)]
public sealed class ServerCollection : ICollectionFixture<ServerFixture>
{
}

[Collection("Server")]
public sealed class ServerTests
{
    private readonly HttpClient _http;

    public ServerTests(ServerFixture server) => _http = server.Http;

    [Fact]
    public async Task Health_and_info_answer()
    {
        // GetFromJsonAsync throws on a non-success status, so a failing endpoint fails the test
        // before any assertion.
        var health = await _http.GetFromJsonAsync<JsonElement>("/health");
        Assert.True(health.GetProperty("ok").GetBoolean());

        var info = await _http.GetFromJsonAsync<JsonElement>("/info");
        Assert.Equal("Assinador", info.GetProperty("name").GetString());
        Assert.Equal("https://localhost:5056", info.GetProperty("httpsUrl").GetString());
        Assert.Contains("POST /sign", info.GetProperty("endpoints").EnumerateArray().Select(e => e.GetString()));
    }

    [Fact]
    public async Task Https_answers_with_the_kept_localhost_certificate()
    {
        // Set inside the callback, which accepts any certificate, so the test can still look at a
        // locally issued one afterwards.
        X509Certificate2? served = null;
        using var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, certificate, _, _) =>
            {
                served = new X509Certificate2(certificate!);
                return true;
            }
        };
        using var https = new HttpClient(handler);

        var response = await https.GetAsync("https://localhost:5056/health");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("CN=localhost", served!.Subject);
        // The matching thumbprint shows the server serves the certificate kept in this PKCS#12
        // file under local application data, opened with this password.
        var pfx = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelsaRio", "localhost.pfx");
        Assert.Equal(served.Thumbprint, X509CertificateLoader.LoadPkcs12FromFile(pfx, "velsario-local").Thumbprint);
    }

    [Theory]
    [InlineData("https://docsign.example", true)]
    [InlineData("http://localhost:3000", true)]
    [InlineData("https://elsewhere.example", false)]
    public async Task Cors_preflight_allows_only_the_site_and_localhost(string origin, bool allowed)
    {
        // OPTIONS with Access-Control-Request-Method makes this a CORS preflight. The
        // private-network header asks for the grant checked later in the test.
        using var preflight = new HttpRequestMessage(HttpMethod.Options, "/certs");
        preflight.Headers.Add("Origin", origin);
        preflight.Headers.Add("Access-Control-Request-Method", "GET");
        preflight.Headers.Add("Access-Control-Request-Private-Network", "true");

        var response = await _http.SendAsync(preflight);

        // A refused origin is expected to get no Access-Control-Allow-Origin header at all, not a
        // different value.
        Assert.Equal(allowed, response.Headers.TryGetValues("Access-Control-Allow-Origin", out var origins));
        if (allowed)
        {
            // The origin is echoed exactly, not given as a wildcard.
            Assert.Equal(origin, origins!.Single());
            Assert.Equal("true", response.Headers.GetValues("Access-Control-Allow-Private-Network").Single());
        }
    }

    [Fact]
    public async Task Certs_lists_certificates_with_a_key_valid_ones_first()
    {
        // The names sort the expired one first, so finding the valid one ahead of it shows
        // validity is ordered before the name.
        using var valid = new StoredCertificate("CN=Zz Valid Signer, O=Teste");
        using var expired = new StoredCertificate("CN=Aa Expired Signer", validFromDays: -30, validToDays: -1);
        using var withoutKey = new StoredCertificate("CN=No Key Signer", withPrivateKey: false);

        // The store may hold other certificates, so each position is looked up by thumbprint
        // instead of a fixed index.
        var certs = (await _http.GetFromJsonAsync<JsonElement>("/certs")).GetProperty("certificates").EnumerateArray().ToList();

        var thumbprints = certs.Select(c => c.GetProperty("thumbprint").GetString()).ToList();
        // If the thumbprint is missing, IndexOf gives −1 and the indexer throws, which fails the
        // test.
        var listedValid = certs[thumbprints.IndexOf(valid.Thumbprint)];
        Assert.Equal("Zz Valid Signer", listedValid.GetProperty("commonName").GetString());
        Assert.False(listedValid.GetProperty("icpBrasil").GetBoolean());
        Assert.False(listedValid.GetProperty("expired").GetBoolean());
        Assert.True(certs[thumbprints.IndexOf(expired.Thumbprint)].GetProperty("expired").GetBoolean());
        Assert.True(thumbprints.IndexOf(valid.Thumbprint) < thumbprints.IndexOf(expired.Thumbprint));
        Assert.DoesNotContain(withoutKey.Thumbprint, thumbprints);
    }

    [Fact]
    public async Task Sign_returns_a_pdf_signed_by_the_chosen_certificate()
    {
        using var signer = new StoredCertificate("CN=Maria Teste");
        // The thumbprint is sent in lowercase, colon-separated pairs, for example "ab:cd:…". The
        // server is expected to match it to the store's uppercase form.
        var thumbprint = string.Join(":", signer.Thumbprint.ToLowerInvariant().Chunk(2).Select(c => new string(c)));

        var response = await _http.PostAsync("/sign", SignForm(
            TestFiles.Pdf(2),
            thumbprint,
            """[{"pageNumber":1,"x":300,"y":40,"width":240,"height":88},{"pageNumber":2,"x":40,"y":600,"width":200,"height":60}]"""));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("application/pdf", response.Content.Headers.ContentType!.MediaType);
        var signed = await response.Content.ReadAsByteArrayAsync();
        var cms = TestFiles.VerifiedCms(signed);
        Assert.Equal(signer.Thumbprint, cms.SignerInfos[0].Certificate!.Thumbprint);
        // Latin1 maps each byte to one character, so this searches the raw PDF for a field name
        // starting with VelsaRio_.
        Assert.Contains("/T(VelsaRio_", Encoding.Latin1.GetString(signed));
    }

    [Fact]
    public async Task Sign_refuses_bad_requests_with_the_reason()
    {
        using var signer = new StoredCertificate("CN=Refusal Teste");
        var pdf = TestFiles.Pdf(1);
        const string placement = """[{"pageNumber":1,"x":300,"y":40,"width":240,"height":88}]""";

        await AssertRefused(new StringContent("{}", Encoding.UTF8, "application/json"), 400, "Envie multipart/form-data com o PDF e o thumbprint.");
        await AssertRefused(SignForm(null, signer.Thumbprint, placement), 400, "Envie o arquivo PDF.");
        await AssertRefused(SignForm(Encoding.ASCII.GetBytes("not a pdf"), signer.Thumbprint, placement), 400, "O arquivo enviado não é um PDF válido.");
        // "ab:cd:ef" is too short to be a thumbprint and gives 400. Forty zeros are well-formed
        // but match nothing, so they give 404.
        await AssertRefused(SignForm(pdf, "ab:cd:ef", placement), 400, "Selecione um certificado válido.");
        await AssertRefused(SignForm(pdf, new string('0', 40), placement), 404,
            "Certificado não encontrado neste computador (ou sem chave privada). Atualize a lista e, se for token, conecte o dispositivo.");
        // The one-page PDF has no page 3, so the only box is dropped and no signature area is
        // left.
        await AssertRefused(SignForm(pdf, signer.Thumbprint, """[{"pageNumber":3,"x":0,"y":0,"width":240,"height":88}]"""), 400,
            "Selecione a área da assinatura no PDF antes de assinar.");
    }

    private async Task AssertRefused(HttpContent content, int status, string error)
    {
        var response = await _http.PostAsync("/sign", content);
        Assert.Equal(status, (int)response.StatusCode);
        Assert.Equal(error, (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
    }

    /// <summary>
    /// Thumbprint and placements are always sent. The pdf part is added only when bytes are given,
    /// which is how the missing-file refusal is produced.
    /// </summary>
    private static MultipartFormDataContent SignForm(byte[]? pdf, string thumbprint, string placements)
    {
        var form = new MultipartFormDataContent
        {
            { new StringContent(thumbprint), "thumbprint" },
            { new StringContent(placements), "placements" }
        };
        if (pdf is not null)
        {
            var file = new ByteArrayContent(pdf);
            file.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
            form.Add(file, "pdf", "documento.pdf");
        }

        return form;
    }
}
