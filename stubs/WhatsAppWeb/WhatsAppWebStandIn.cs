// Stand-in for WhatsApp Web (web.whatsapp.com), which these machines can't reach (see README): the
// parts of the page that WhatsAppWebService reads and clicks, served on 127.0.0.1, and the phone
// that scans its QR code.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace WhatsAppWeb.StandIn;

/// <summary>A message the send button delivered: from the linked account's phone to Phone.</summary>
public record SentMessage(string From, string Phone, string Text);

/// <summary>
/// WhatsApp Web on loopback (<see cref="Url"/>). A browser with no linked session sees the QR code
/// (div[data-ref] canvas) and polls until the phone scans it (<see cref="Scan"/>); the session then
/// lives in a cookie of the browser's profile. A linked browser sees the chat list (#pane-side), the
/// account's picture in the side header, and its phone and name in localStorage (last-wid-md,
/// me-display-name) as WhatsApp Web keeps them. /send?phone=&amp;text= opens that chat with the text
/// in the compose box; its send button posts the message, which is recorded in <see cref="Sent"/>,
/// and the bubble's clock (msg-time) turns to a tick (msg-check).
/// </summary>
public sealed class WhatsAppWebStandIn : IDisposable
{
    private sealed record Account(string Name, string Phone, byte[] Picture);

    private readonly HttpListener _listener = new();
    private readonly object _gate = new();
    /// <summary>QR codes on a screen: when each was last shown or polled.</summary>
    private readonly Dictionary<string, DateTime> _shownCodes = new();
    private readonly Dictionary<string, Account> _scannedCodes = new();
    private readonly Dictionary<string, Account> _sessions = new();
    private readonly List<SentMessage> _sent = new();

    public WhatsAppWebStandIn()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string Url { get; }

    public IReadOnlyList<SentMessage> Sent { get { lock (_gate) return _sent.ToList(); } }

    /// <summary>
    /// The phone scans the QR code on screen (its page polled in the last second), linking that
    /// browser to this account. False when no QR code is on screen.
    /// </summary>
    public bool Scan(string name, string phone, byte[] picture)
    {
        lock (_gate)
        {
            var code = _shownCodes.Where(c => c.Value > DateTime.UtcNow.AddSeconds(-1) && !_scannedCodes.ContainsKey(c.Key))
                .OrderBy(c => c.Value).LastOrDefault().Key;
            if (code is null) return false;
            _scannedCodes[code] = new Account(name, phone, picture);
            return true;
        }
    }

    /// <summary>The phone logs out every linked device (Linked devices → Log out).</summary>
    public void Unlink()
    {
        lock (_gate) { _sessions.Clear(); _shownCodes.Clear(); _scannedCodes.Clear(); }
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var (request, response) = (context.Request, context.Response);
        try
        {
            Account? account;
            lock (_gate)
                account = request.Cookies["wa_session"] is { } cookie && _sessions.TryGetValue(cookie.Value, out var a) ? a : null;
            string path = request.Url!.AbsolutePath;
            if (path.StartsWith("/qr/"))
                Write(response, Poll(path[4..], response), "text/plain");
            else if (path == "/pp" && account is not null)
                Write(response, account.Picture, "image/png");
            else if (path == "/api/send" && request.HttpMethod == "POST")
                Send(account, request, response);
            else if (path is "/" or "/send")
                Write(response, account is null ? QrPage() : ChatsPage(account, chat: path == "/send"), "text/html");
            else
                response.StatusCode = 404;
        }
        finally { response.Close(); }
    }

    /// <summary>The QR page asks whether its code was scanned; once it was, the browser gets the session cookie.</summary>
    private string Poll(string code, HttpListenerResponse response)
    {
        lock (_gate)
        {
            if (!_scannedCodes.Remove(code, out var account))
            {
                _shownCodes[code] = DateTime.UtcNow;
                return "waiting";
            }
            _shownCodes.Remove(code);
            string token = Guid.NewGuid().ToString("N");
            _sessions[token] = account;
            response.Headers.Add("Set-Cookie", $"wa_session={token}; Path=/; Max-Age=31536000; HttpOnly");
            return "linked";
        }
    }

    private void Send(Account? account, HttpListenerRequest request, HttpListenerResponse response)
    {
        using var body = JsonDocument.Parse(request.InputStream);
        if (account is null) { response.StatusCode = 401; return; }
        lock (_gate)
            _sent.Add(new SentMessage(account.Phone, body.RootElement.GetProperty("phone").GetString()!,
                body.RootElement.GetProperty("text").GetString()!));
    }

    private string QrPage()
    {
        string code = Guid.NewGuid().ToString("N");
        lock (_gate) _shownCodes[code] = DateTime.UtcNow;
        return $$"""
            <!doctype html><html><head><meta charset="utf-8"><title>WhatsApp</title></head><body>
            <div id="app"><div class="landing"><p>Scan to link a device</p>
            <div data-ref="{{code}}"><canvas aria-label="Scan this QR code to link a device!" width="264" height="264"></canvas></div></div></div>
            <script>setInterval(async () => { if (await (await fetch('/qr/{{code}}')).text() === 'linked') location.reload(); }, 250);</script>
            </body></html>
            """;
    }

    private static string ChatsPage(Account account, bool chat) => $$"""
        <!doctype html><html><head><meta charset="utf-8"><title>WhatsApp</title>
        <script>
        localStorage.setItem('last-wid-md', JSON.stringify({{JsonSerializer.Serialize(account.Phone)}} + ':1@c.us'));
        localStorage.setItem('me-display-name', {{JsonSerializer.Serialize(account.Name)}});
        </script></head><body>
        <div id="app"><div id="side"><header><img src="/pp" width="40" height="40"></header><div id="pane-side" aria-label="Chat list"></div></div>
        {{(chat ? ChatPane : string.Empty)}}</div></body></html>
        """;

    private const string ChatPane = """
        <div id="main"><header></header><div class="chat"></div>
        <footer><div contenteditable="true" role="textbox" data-tab="10" style="white-space:pre-wrap"></div>
        <button aria-label="Send"><span data-icon="send">➤</span></button></footer></div>
        <script>
        const query = new URLSearchParams(location.search), box = document.querySelector('footer [contenteditable]');
        document.querySelector('#main header').textContent = '+' + query.get('phone');
        box.textContent = query.get('text') ?? '';
        document.querySelector('footer button').onclick = async () => {
          const text = box.textContent, bubble = document.createElement('div'), tick = document.createElement('span');
          bubble.className = 'message-out'; bubble.textContent = text; tick.dataset.icon = 'msg-time'; bubble.append(tick);
          document.querySelector('#main .chat').append(bubble); box.textContent = '';
          const sent = await fetch('/api/send', { method: 'POST', body: JSON.stringify({ phone: query.get('phone'), text }) });
          if (sent.ok) tick.dataset.icon = 'msg-check';
        };
        </script>
        """;

    private static void Write(HttpListenerResponse response, string text, string contentType)
        => Write(response, Encoding.UTF8.GetBytes(text), contentType + "; charset=utf-8");

    private static void Write(HttpListenerResponse response, byte[] body, string contentType)
    {
        response.ContentType = contentType;
        response.OutputStream.Write(body);
    }

    public void Dispose() => _listener.Close();
}
