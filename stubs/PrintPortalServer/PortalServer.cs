// Stand-in for the print portal web server that a site in the app points at: the version query, the site
// data, the browse and sign-in pages, and the server's half of a client print (making the print code).
using System;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;
using Seagull.Mobile.PrintPortal;

namespace PrintPortalServer
{
    public static class PortalServer
    {
        public record PrintCodeRequest(string License, string Data);

        public static void Main(string[] args)
        {
            Create(args).Run();
        }

        public static WebApplication Create(string[] args)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
            builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = null);
            WebApplication app = builder.Build();

            IConfiguration config = app.Configuration;
            int build = config.GetValue("Build", 3201);
            bool authentication = config.GetValue("Authentication", false);
            string[] folders = (config["Folders"] ?? "Labels").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            string siteName = config["SiteName"] ?? "Print Portal";
            string productName = config["ProductName"] ?? ExpectedProductName();

            app.MapGet("/BarTender/API/QueryVersion", () => Results.Json(new { ProductName = productName, Build = build }));

            app.MapGet("/BarTender/API/GetMobileApplicationSiteData", (HttpRequest request) =>
            {
                string root = $"{request.Scheme}://{request.Host}/BarTender/";
                return Results.Json(new
                {
                    SiteName = siteName,
                    AuthenticationEnabled = authentication,
                    LoginPageURI = root + "Account/Login",
                    RootFolders = folders.Select(name => new
                    {
                        Name = name,
                        AbsoluteBrowseURI = root + "PrintPortal/" + Uri.EscapeDataString(name),
                        RelativeBrowseURI = "../PrintPortal/" + Uri.EscapeDataString(name)
                    })
                });
            });

            app.MapGet("/BarTender/PrintPortal", () =>
            {
                string links = string.Concat(folders.Select(name =>
                    $"<li><a href=\"PrintPortal/{Html(Uri.EscapeDataString(name))}\">{Html(name)}</a></li>"));
                return Page("Print Portal", $"<h1>{Html(siteName)}</h1><ul>{links}</ul>");
            });

            app.MapGet("/BarTender/PrintPortal/{folder}", (string folder) =>
                folders.Contains(folder)
                    ? Page("Print Portal - " + folder, $"<h1>{Html(folder)}</h1>")
                    : Results.NotFound());

            app.MapGet("/BarTender/Account/Login", (string returnUrl) =>
            {
                string target = JavaScriptEncoder.Default.Encode(returnUrl ?? "../PrintPortal");
                return Page("Sign In",
                    "<form><input id=\"user\"><input id=\"password\" type=\"password\"></form>" +
                    "<script>function SubmitAuthentication(user, password) {" +
                    " document.getElementById('user').value = user;" +
                    " document.getElementById('password').value = password;" +
                    $" window.location.href = '{target}'; }}</script>");
            });

            app.MapPost("/BarTender/API/PrintCode", (PrintCodeRequest request) =>
                request.License == null || request.Data == null
                    ? Results.BadRequest()
                    : Results.Json(new { PrintCode = MakePrintCode(request.License, request.Data) }));

            return app;
        }

        // Base64 of Blowfish ECB (PKCS#7) over license + 0x00 + data, keyed with the SHA-256 of the license.
        public static string MakePrintCode(string license, string data)
        {
            byte[] licenseBytes = Encoding.UTF8.GetBytes(license);
            byte[] plain = licenseBytes.Concat(new byte[] { 0 }).Concat(Encoding.UTF8.GetBytes(data)).ToArray();
            var cipher = new PaddedBufferedBlockCipher(new EcbBlockCipher(new BlowfishEngine()), new Pkcs7Padding());
            cipher.Init(true, new KeyParameter(SHA256.HashData(licenseBytes)));
            return Convert.ToBase64String(cipher.DoFinal(plain));
        }

        private static string ExpectedProductName()
        {
            FieldInfo field = typeof(PrintPortalSite).GetField("EXPECTED_PRODUCT_NAME", BindingFlags.NonPublic | BindingFlags.Static);
            return (string)field.GetRawConstantValue();
        }

        private static string Html(string text)
        {
            return HtmlEncoder.Default.Encode(text);
        }

        private static IResult Page(string title, string body)
        {
            return Results.Content($"<!DOCTYPE html><html><head><title>{Html(title)}</title></head><body>{body}</body></html>",
                "text/html; charset=utf-8");
        }
    }
}
