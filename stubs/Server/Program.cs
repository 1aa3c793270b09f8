// Stand-in for the SELSALIO web server, its relay addresses and the licence service's server
// lookup. One listener (default 127.0.0.1:31223): plain HTTP is the direct server; CONNECT (the
// app's HTTPS_PROXY) opens TLS for the app's https names with a certificate signed by a root made
// at start, whose PEM goes to the file named by SSL_CERT_FILE. Data: daten.txt beside it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

class Server
{
    static readonly Dictionary<string, string> users = new Dictionary<string, string>();
    static readonly List<(int licence, string line)> servers = new List<(int, string)>();
    static readonly Dictionary<int, int[]> relays = new Dictionary<int, int[]>();
    static readonly string uploads = Environment.GetEnvironmentVariable("UPLOADS") ?? Path.Combine(Path.GetTempPath(), "selroro-uploads");
    static X509Certificate2 certificate;

    static async Task Main(string[] args)
    {
        foreach (var fields in File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "daten.txt")).Where(l => l != "" && !l.StartsWith("#")).Select(l => l.Split(' ')))
        {
            if (fields[0] == "benutzer")
                users[fields[1]] = fields[2];
            else if (fields[0] == "server")
                servers.Add((int.Parse(fields[1]), string.Join("\t", fields.Skip(2))));
            else if (fields[0] == "relay")
                relays[int.Parse(fields[1])] = fields.Skip(2).Select(int.Parse).ToArray();
        }
        Directory.CreateDirectory(uploads);
        certificate = MakeCertificate();
        int port = args.Length > 0 ? int.Parse(args[0]) : 31223;
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("Server läuft auf 127.0.0.1:" + port + ", Uploads in " + uploads);
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(() => Handle(client));
        }
    }

    /// <summary>
    /// A root certificate, written as PEM to SSL_CERT_FILE, and the server's certificate for the app's https names.
    /// </summary>
    static X509Certificate2 MakeCertificate()
    {
        var rootKey = RSA.Create(2048);
        var rootRequest = new CertificateRequest("CN=SelroRo Stand-in Root", rootKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        rootRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        rootRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        rootRequest.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(rootRequest.PublicKey, false));
        var root = rootRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));

        var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=lizenzdienst.example", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("lizenzdienst.example");
        names.AddDnsName("*.relayhost.example");
        names.AddDnsName("www.webhost.example");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        var certificate = request.Create(root, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddMonths(6), RandomNumberGenerator.GetBytes(8)).CopyWithPrivateKey(key);

        string pemFile = Environment.GetEnvironmentVariable("SSL_CERT_FILE");
        if (!string.IsNullOrEmpty(pemFile))
            File.WriteAllText(pemFile, root.ExportCertificatePem() + "\n");
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }

    static async Task Handle(TcpClient client)
    {
        using (client)
        {
            try
            {
                Stream stream = client.GetStream();
                var (head, body) = await Read(stream);
                if (head == "")
                    return;
                string host = null;
                if (head.StartsWith("CONNECT "))
                {
                    host = head.Split(' ')[1].ToLowerInvariant();
                    if (!Open(host, "/").open)
                    {
                        await Answer(stream, "502 Bad Gateway", "", null);
                        return;
                    }
                    await Answer(stream, "200 Connection Established", null, null);
                    var tls = new SslStream(stream);
                    await tls.AuthenticateAsServerAsync(certificate);
                    stream = tls;
                    (head, body) = await Read(stream);
                }
                await Serve(stream, host, head, body);
            }
            catch (Exception e)
            {
                Console.WriteLine("Verbindung abgebrochen: " + e.Message);
            }
        }
    }

    static async Task<(string head, byte[] body)> Read(Stream stream)
    {
        var head = new List<byte>();
        var one = new byte[1];
        while (!(head.Count >= 4 && head[^4] == '\r' && head[^3] == '\n' && head[^2] == '\r' && head[^1] == '\n'))
        {
            if (await stream.ReadAsync(one) == 0)
                return ("", null);
            head.Add(one[0]);
        }
        string text = Encoding.ASCII.GetString(head.ToArray());
        var length = Regex.Match(text, @"\r\ncontent-length:\s*(\d+)", RegexOptions.IgnoreCase);
        // Only Content-Length sizes a request body; a chunked body, which HTTP/1.1 servers must
        // accept, is read as empty and its chunks stay unread.
        var body = new byte[length.Success ? int.Parse(length.Groups[1].Value) : 0];
        await stream.ReadExactlyAsync(body);
        return (text, body);
    }

    /// <summary>
    /// Whether a host and path answer (the direct server and the licence service always; a relay
    /// route only when open for its licence) and the route's path prefix, taken off before serving.
    /// </summary>
    static (bool open, string prefix) Open(string host, string path)
    {
        if (host == null || host == "lizenzdienst.example:443")
            return (true, "");
        var route = Regex.Match(host, @"^app(\d{4})\.relayhost\.example:8081$");
        string prefix = "";
        int number = 1;
        if (!route.Success && (host == "www.relayhost.example:443" || host == "www.webhost.example:443"))
        {
            route = Regex.Match(path, @"^(/relay)?/app(\d{4})(?=/|$)", RegexOptions.IgnoreCase);
            if (path == "/")
                return (true, "");
            prefix = route.Value;
            number = host.StartsWith("www.webhost") ? 4 : route.Groups[1].Success ? 3 : 2;
        }
        if (!route.Success)
            return (false, "");
        string digits = route.Groups[route.Groups.Count - 1].Value;
        return (relays.Any(r => r.Key.ToString("00000").Substring(1) == digits && r.Value.Contains(number)), prefix);
    }

    static async Task Serve(Stream stream, string host, string head, byte[] body)
    {
        string[] request = head.Split(' ');
        var target = new Uri(new Uri("http://server"), request[1]);
        var (open, prefix) = Open(host, target.AbsolutePath);
        string path = target.AbsolutePath.Substring(prefix.Length).ToLowerInvariant();
        var query = target.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('=', 2))
            .ToDictionary(p => WebUtility.UrlDecode(p[0]).ToLowerInvariant(), p => p.Length > 1 ? WebUtility.UrlDecode(p[1]) : "");
        query.TryGetValue("username", out string user);
        query.TryGetValue("password", out string password);
        bool valid = user != null && users.TryGetValue(user, out string stored) && string.Equals(Md5(stored), password, StringComparison.OrdinalIgnoreCase);

        if (!open)
            await Answer(stream, "404 Not Found", "", null);
        else if (host == "lizenzdienst.example:443")
            await Answer(stream, "200 OK", Lookup(Encoding.UTF8.GetString(body)), null);
        else if (path == "/account/testconn")
            await Answer(stream, "200 OK", "true", null);
        else if (path == "/account/testuser")
            await Answer(stream, "200 OK", valid ? "true" : "false", null);
        else if (path == "/account/getlogin" && !valid)
            await Answer(stream, "302 Found", "", prefix + "/Account/Login");
        else if (path == "/account/getlogin" && query.TryGetValue("returnurl", out string returnUrl))
            await Answer(stream, "302 Found", "", prefix + returnUrl);
        else if (path == "/account/getlogin")
            await Answer(stream, "200 OK", Page(user), null);
        else if (path == "/account/login")
            await Answer(stream, "200 OK", "<html><head><title>Anmeldung</title></head><body>Bitte anmelden.</body></html>", null);
        else if (path == "/account/logout")
            await Answer(stream, "200 OK", "<html><head><title>Abgemeldet</title></head><body>Sie sind abgemeldet.</body></html>", null);
        else if (path == "/common/foto" && request[0] == "POST")
        {
            string name = Guid.NewGuid() + ".jpg";
            File.WriteAllBytes(Path.Combine(uploads, name), body);
            Console.WriteLine("Foto gespeichert: " + name + " (" + body.Length + " Bytes)");
            await Answer(stream, "200 OK", name, null);
        }
        else
            await Answer(stream, "404 Not Found", "", null);
    }

    /// <summary>
    /// The licence service: for a valid token of this hour, the licence's server lines.
    /// </summary>
    static string Lookup(string form)
    {
        var input = Regex.Match(WebUtility.UrlDecode(form), @"^eingabe=(\d+)HI_([0-9a-f]{32})$");
        if (!input.Success)
            return "";
        int licence = int.Parse(input.Groups[1].Value);
        var now = DateTime.UtcNow;
        bool valid = new[] { now, now.AddMinutes(-1) }.Any(t => Md5((licence * (145L + (t.Hour + 1) * t.Day)).ToString()).ToLowerInvariant() == input.Groups[2].Value);
        return valid ? string.Concat(servers.Where(s => s.licence == licence).Select(s => s.line + "\n")) : "";
    }

    static string Md5(string text) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text)));

    static string Page(string user)
    {
        return "<html><head><title>SELSALIO Web-Anwendung</title><script>"
            + "function sendCameraDatei(datei) { document.getElementById('meldung').innerText = 'Foto ' + datei + ' empfangen'; }"
            + "function sendBarcode(code) { document.getElementById('meldung').innerText = 'Code ' + code; }"
            + "function setOverlay(an) { document.body.style.opacity = an ? 0.5 : 1; }"
            + "</script></head><body><h1>Willkommen, " + WebUtility.HtmlEncode(user) + "</h1><p id=\"meldung\"></p>"
            + "<a href=\"http://camera/\">Fotos aufnehmen</a> <a href=\"http://camerae/\">Ein Foto aufnehmen</a> "
            + "<a href=\"http://galerie/\">Bilder aus der Galerie</a> <a href=\"http://galeriee/\">Ein Bild aus der Galerie</a> "
            + "<a href=\"http://barcode/\">Barcode scannen</a> <a href=\"http://cancel/\">App schließen</a> "
            + "<a href=\"Logout\">Abmelden</a> <a href=\"https://www.example.org/\">Hersteller</a></body></html>";
    }

    static async Task Answer(Stream stream, string status, string text, string location)
    {
        byte[] content = Encoding.UTF8.GetBytes(text ?? "");
        string head = "HTTP/1.1 " + status + "\r\n" + (location != null ? "Location: " + location + "\r\n" : "")
            + (text != null ? "Content-Type: text/html; charset=utf-8\r\nContent-Length: " + content.Length + "\r\nConnection: close\r\n" : "") + "\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
        await stream.WriteAsync(content);
        await stream.FlushAsync();
    }
}
