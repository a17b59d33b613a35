// Stand-in for the vendor's SOAP signing server (PDFSignServiceSOAP), which can't be had here.
// It answers the SignPDF call of the service's WCF client and really signs the PDF with PDFsharp,
// over a self-signed certificate it makes at start: HTTPS with HTTP Basic auth on localhost:8007,
// plain HTTP without auth on localhost:8008.
// Usage: SignServer <tls-certificate.pfx> [user name] [password]
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Signatures;

string tlsCertificate = args[0];
string userName = args.Length > 1 ? args[1] : "admin";
string password = args.Length > 2 ? args[2] : "pdfsignservice";

XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
XNamespace tempuri = "http://tempuri.org/";
X509Certificate2 signingCertificate = MakeSigningCertificate();

var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.ListenLocalhost(8007, listen => listen.UseHttps(tlsCertificate, ""));
    kestrel.ListenLocalhost(8008);
});
var app = builder.Build();

app.MapPost("/PDFSignServiceSOAP", async (HttpContext context) =>
{
    if (context.Connection.LocalPort == 8007 && !IsAuthorized(context.Request.Headers.Authorization.ToString()))
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        context.Response.Headers.WWWAuthenticate = "Basic realm=\"PDFSignServiceSOAP\"";
        return;
    }

    XElement body;
    try
    {
        XDocument envelope = await XDocument.LoadAsync(context.Request.Body, LoadOptions.None, context.RequestAborted);
        XElement call = envelope.Descendants(tempuri + "SignPDF").Single();
        byte[] document = Convert.FromBase64String((string?)call.Element(tempuri + "document") ?? "");
        byte[] signed = Sign(document, (string?)call.Element(tempuri + "profile") ?? "");
        body = new XElement(tempuri + "SignPDFResponse", new XElement(tempuri + "SignPDFResult", Convert.ToBase64String(signed)));
    }
    catch (Exception ex)
    {
        context.Response.StatusCode = StatusCodes.Status500InternalServerError;
        body = new XElement(soap + "Fault", new XElement("faultcode", "s:Client"), new XElement("faultstring", ex.Message));
    }

    context.Response.ContentType = "text/xml; charset=utf-8";
    var reply = new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", soap), new XElement(soap + "Body", body));
    await context.Response.WriteAsync(reply.ToString(SaveOptions.DisableFormatting));
});

app.Run();

bool IsAuthorized(string header)
{
    string expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(userName + ":" + password));
    return header == expected;
}

// Signs with the Reason and Location of the profile, which must be XML.
byte[] Sign(byte[] pdf, string profileText)
{
    XElement profile = XDocument.Parse(profileText).Root!;
    using var input = new MemoryStream(pdf);
    using PdfDocument document = PdfReader.Open(input, PdfDocumentOpenMode.Modify);

    var options = new DigitalSignatureOptions
    {
        Reason = (string?)profile.Descendants("Reason").FirstOrDefault() ?? "",
        Location = (string?)profile.Descendants("Location").FirstOrDefault() ?? "",
        AppName = "SignServer stand-in"
    };
    DigitalSignatureHandler.ForDocument(document, new PdfSharpDefaultSigner(signingCertificate, PdfMessageDigestType.SHA256), options);

    using var output = new MemoryStream();
    document.Save(output);
    return output.ToArray();
}

static X509Certificate2 MakeSigningCertificate()
{
    using RSA rsa = RSA.Create(2048);
    var request = new CertificateRequest("CN=SignServer stand-in", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
}
