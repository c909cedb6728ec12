/*
 * Opens a status window and, once it first appears, starts a loopback-only ASP.NET Core server on
 * a background thread that lists Windows certificates and signs uploaded PDFs with one of them.
 * Main holds both the window and the WebApplication: the Shown handler builds and starts the
 * server, then sends the signable certificate names or an error message back to the UI thread
 * through SafeUi. BuildApp sets Kestrel and form size limits, CORS, a private-network preflight
 * header and four endpoints; /sign checks the form fields, the PDF header and the certificate
 * before handing off to the signer. Closing the window stops the server with a two-second timeout.
 */
using System.Text.Json;
using System.Windows.Forms;
using VelsaRio.Api;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Net.Http.Headers;

internal static class Program
{
    private const int HttpPort = 5055;
    private const int HttpsPort = 5056;
    /// <summary>
    /// The 25 MiB cap applies to the PDF itself; the body and multipart limits add 2 MiB for the
    /// other form fields and the multipart framing, so 26,214,400 + 2,097,152 = 28,311,552 bytes.
    /// </summary>
    private const long MaxPdfBytes = 25L * 1024 * 1024;

    [STAThread]
    private static void Main(string[] args)
    {
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var window = new DesktopWindow();
        WebApplication? app = null;

        window.Shown += (_, _) =>
        {
            // Startup runs on the thread pool so the window can paint and stay responsive while
            // Kestrel binds its ports and the certificate store is read.
            _ = Task.Run(() =>
            {
                try
                {
                    app = BuildApp(args);
                    // Blocks this pool thread until the server is listening, so binding failures
                    // land in the catch blocks below.
                    app.StartAsync().GetAwaiter().GetResult();
                    var names = WindowsCertStore.ListSignable().Select(c => c.CommonName).ToList();
                    SafeUi(window, () => window.ShowReady(names));
                }
                catch (IOException)
                {
                    // Kestrel reports a port that is already bound as an IOException, and every
                    // IOException during startup is shown as an instance that is already running.
                    SafeUi(window, () => window.ShowError("O Assinador já está em execução. Volte ao site e clique em Ler certificados do Windows."));
                }
                catch (Exception ex)
                {
                    SafeUi(window, () => window.ShowError("Não foi possível iniciar. " + ex.Message));
                }
            });
        };

        window.FormClosed += (_, _) =>
        {
            // app is still null if the window closes before startup assigns it, or if BuildApp
            // threw.
            if (app is null) return;
            try
            {
                // The two-second bound keeps closing from hanging, and errors during shutdown are
                // ignored.
                app.StopAsync(TimeSpan.FromSeconds(2)).GetAwaiter().GetResult();
            }
            catch
            {
                // encerrando o app
            }
        };

        // Runs the message loop and returns after the window has closed and FormClosed has stopped
        // the server.
        Application.Run(window);
    }

    /// <summary>
    /// Queues the action on the window's UI thread with BeginInvoke so the background thread never
    /// waits on the UI. The ObjectDisposedException catch covers a window that is disposed between
    /// the IsDisposed check and the call.
    /// </summary>
    private static void SafeUi(Form window, Action action)
    {
        if (window.IsDisposed)
            return;
        if (window.InvokeRequired)
        {
            try
            {
                window.BeginInvoke(action);
            }
            catch (ObjectDisposedException)
            {
                // janela encerrada antes do callback da API
            }

            return;
        }

        // Already on the UI thread, so the action runs directly.
        action();
    }

    internal static WebApplication BuildApp(string[] args)
    {
        // Setting the content root to the executable's folder keeps it independent of the current
        // working directory.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });

        builder.WebHost.ConfigureKestrel(options =>
        {
            options.Limits.MaxRequestBodySize = MaxPdfBytes + 2 * 1024 * 1024;
            // Both listeners bind only to loopback, so the server cannot be reached from other
            // machines.
            options.Listen(System.Net.IPAddress.Loopback, HttpPort);
            // HTTPS is best effort: if the certificate cannot be loaded or created, the exception
            // is swallowed and only HTTP on 5055 is served.
            try
            {
                var httpsCert = LocalHttpsCert.GetOrCreate();
                options.Listen(System.Net.IPAddress.Loopback, HttpsPort, listen => listen.UseHttps(httpsCert));
            }
            catch
            {
                // HTTPS opcional — HTTP continua disponível
            }
        });

        builder.Services.Configure<FormOptions>(options =>
        {
            options.MultipartBodyLengthLimit = MaxPdfBytes + 2 * 1024 * 1024;
            // Caps each non-file form field, such as the thumbprint and the placement values, at 1
            // MiB.
            options.ValueLengthLimit = 1024 * 1024;
        });

        builder.Services.AddCors(options =>
        {
            // Allows any http or https loopback origin on any port, plus the https hosts accepted
            // by IsVelsaRioOrigin. Any header and method is permitted so that preflights for the
            // multipart POST succeed.
            options.AddDefaultPolicy(policy =>
                policy
                    .SetIsOriginAllowed(origin => IsLocalhostOrigin(origin) || IsVelsaRioOrigin(origin))
                    .AllowAnyHeader()
                    .AllowAnyMethod());
        });

        // All default logging providers are removed, so the endpoint log calls write to no console
        // or debug output.
        builder.Logging.ClearProviders();

        // camelCase applies to every JSON response, including the certificate objects returned by
        // /certs.
        var jsonOptions = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
        var app = builder.Build();

        // Chrome (Private Network Access) — o preflight pode pedir este header
        app.Use(async (context, next) =>
        {
            // Registered before UseCors so the Private Network Access header is added to preflight
            // responses. It is added to any OPTIONS request carrying the request header, whatever
            // the origin; UseCors still decides whether the allow-origin header is sent.
            if (HttpMethods.IsOptions(context.Request.Method)
                && context.Request.Headers.ContainsKey("Access-Control-Request-Private-Network"))
            {
                context.Response.Headers["Access-Control-Allow-Private-Network"] = "true";
            }

            await next();
        });

        app.UseCors();

        app.MapGet("/info", () => Results.Json(new
        {
            name = "Assinador",
            httpUrl = $"http://127.0.0.1:{HttpPort}",
            httpsUrl = $"https://localhost:{HttpsPort}",
            endpoints = new[] { "GET /health", "GET /certs", "POST /sign" }
        }, jsonOptions));

        app.MapGet("/health", () => Results.Json(new { ok = true }, jsonOptions));

        // Reads the store again on every request, so newly installed certificates or reconnected
        // tokens show up without a restart.
        app.MapGet("/certs", (ILoggerFactory loggerFactory) =>
        {
            var log = loggerFactory.CreateLogger("VelsaRio.Certs");
            var certs = WindowsCertStore.ListSignable();
            log.LogInformation("Listados {Count} certificado(s) do repositório Pessoal deste Windows.", certs.Count);
            return Results.Json(new { certificates = certs }, jsonOptions);
        });

        app.MapPost("/sign", async (HttpRequest request, ILoggerFactory loggerFactory) =>
        {
            var log = loggerFactory.CreateLogger("VelsaRio.Sign");
            // Rejects bodies that are not forms before ReadFormAsync, which would otherwise throw
            // on them.
            if (!request.HasFormContentType)
            {
                return Results.Json(new { error = "Envie multipart/form-data com o PDF e o thumbprint." }, jsonOptions, statusCode: 400);
            }

            var form = await request.ReadFormAsync();
            // The thumbprint is normalized before its length is checked; a missing field yields an
            // empty string and fails the 8 to 128 range with a 400.
            var thumbprint = WindowsCertStore.NormalizeThumbprint(form["thumbprint"].ToString());
            var file = form.Files.GetFile("pdf");

            if (thumbprint.Length is < 8 or > 128)
            {
                return Results.Json(new { error = "Selecione um certificado válido." }, jsonOptions, statusCode: 400);
            }

            if (file is null || file.Length == 0)
            {
                return Results.Json(new { error = "Envie o arquivo PDF." }, jsonOptions, statusCode: 400);
            }

            // A file of exactly MaxPdfBytes passes. The message divides with integers, so
            // 26,214,400 / 1,048,576 shows as 25.
            if (file.Length > MaxPdfBytes)
            {
                return Results.Json(new { error = $"O PDF ultrapassa {MaxPdfBytes / (1024 * 1024)} MB." }, jsonOptions, statusCode: 400);
            }

            // The whole upload is copied into memory because the parser and the signer both take a
            // byte array.
            await using var pdfStream = file.OpenReadStream();
            await using var buffer = new MemoryStream();
            await pdfStream.CopyToAsync(buffer);
            var pdfBytes = buffer.ToArray();

            // Valida assinatura mínima %PDF
            if (pdfBytes.Length < 5 || pdfBytes[0] != (byte)'%' || pdfBytes[1] != (byte)'P' || pdfBytes[2] != (byte)'D' || pdfBytes[3] != (byte)'F')
            {
                // Only the first four bytes are compared, but at least five are required, so a
                // file containing just "%PDF" is rejected.
                return Results.Json(new { error = "O arquivo enviado não é um PDF válido." }, jsonOptions, statusCode: 400);
            }

            // The using declaration disposes the certificate when the handler returns; the
            // response carries only the signed bytes. A null result gives a 404.
            using var cert = WindowsCertStore.FindWithPrivateKey(thumbprint);
            if (cert is null)
            {
                return Results.Json(
                    new { error = "Certificado não encontrado neste computador (ou sem chave privada). Atualize a lista e, se for token, conecte o dispositivo." },
                    jsonOptions,
                    statusCode: 404);
            }

            // Only the thumbprint is logged.
            log.LogInformation("Assinando PDF com thumbprint {Thumbprint}", cert.Thumbprint);

            try
            {
                // Placements are parsed inside the try, so a parse exception reaches the catch
                // blocks below and becomes a 400.
                var placements = SignaturePlacementParser.ParseAll(form, pdfBytes);
                if (placements.Count == 0)
                {
                    return Results.Json(new { error = "Selecione a área da assinatura no PDF antes de assinar." }, jsonOptions, statusCode: 400);
                }

                var signed = PdfStoreSigner.Sign(pdfBytes, cert, placements);
                return Results.File(signed, "application/pdf", "documento-assinado.pdf");
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                // Must come before the general catch. Failures to use the private key return the
                // PIN hint and are not logged.
                return Results.Json(
                    new
                    {
                        error = "Não foi possível usar a chave privada. Se o Windows pedir PIN ou senha, confirme na janela nativa."
                    },
                    jsonOptions,
                    statusCode: 400);
            }
            catch (Exception ex)
            {
                // Logs the exception object only; the certificate and the PDF bytes are not passed
                // to the logger.
                log.LogError(ex, "Falha ao assinar PDF (sem chave privada no log).");
                return Results.Json(
                    new { error = "Não foi possível assinar este PDF. Verifique se o arquivo não está protegido por senha." },
                    jsonOptions,
                    statusCode: 400);
            }
        });

        return app;
    }

    private static bool IsLocalhostOrigin(string origin)
    {
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri))
        {
            return false;
        }

        if (uri.Scheme is not ("http" or "https"))
        {
            return false;
        }

        return uri.Host is "localhost" or "127.0.0.1" or "[::1]" or "::1";
    }

    /// <summary>
    /// Only https is accepted. The host must equal one of the two names, compared without case, on
    /// any port; other subdomains are rejected.
    /// </summary>
    private static bool IsVelsaRioOrigin(string origin)
    {
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri))
        {
            return false;
        }

        if (uri.Scheme != "https")
        {
            return false;
        }

        return uri.Host.Equals("docsign.example", StringComparison.OrdinalIgnoreCase)
            || uri.Host.Equals("www.docsign.example", StringComparison.OrdinalIgnoreCase);
    }
}
