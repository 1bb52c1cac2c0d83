// Stand-in for the Microsoft.Web.WebView2.Core types MainForm uses, which need the Edge WebView2
// runtime that exists only on Windows. It serves the mapped folder over HTTP on a free 127.0.0.1
// port and gives every HTML page window.chrome.webview, carried over that port: page to program by
// POST, program to page by a long-poll GET.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2HostResourceAccessKind { Allow }

public enum CoreWebView2PrintDialogKind { System }

public sealed class CoreWebView2Environment
{
    private CoreWebView2Environment(string userDataFolder) => UserDataFolder = userDataFolder;

    internal string UserDataFolder { get; }

    /// <summary>
    /// CreateAsync here ignores browserExecutableFolder and always succeeds, while the WebView2
    /// version looks for an installed runtime and throws when none is found.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string userDataFolder) =>
        Task.FromResult(new CoreWebView2Environment(userDataFolder));
}

/// <summary>
/// These settings are only stored and never read in this stub, whereas WebView2 applies them to the
/// page, for example hiding context menus or dev tools when set to false.
/// </summary>
public sealed class CoreWebView2Settings
{
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool IsZoomControlEnabled { get; set; } = true;
    public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
}

public sealed class CoreWebView2WebMessageReceivedEventArgs(string webMessageAsJson) : EventArgs
{
    public string WebMessageAsJson { get; } = webMessageAsJson;
}

public sealed class CoreWebView2NewWindowRequestedEventArgs(string uri) : EventArgs
{
    public string Uri { get; } = uri;
    public bool Handled { get; set; }
}

public sealed class CoreWebView2 : IDisposable
{
    private const string BridgePath = "/__webview/";

    // Sends keep their order through one promise chain; window.open and target=_blank links become
    // NewWindowRequested; each poll answer is a list of {data} messages or {print} requests.
    private const string BridgeScript = """
        <script>(function () {
          var base = '/__webview/', listeners = [], queue = Promise.resolve();
          function send(action, body) { queue = queue.then(function () { return fetch(base + action, { method: 'POST', body: body }); }).catch(function () {}); }
          window.chrome = window.chrome || {};
          window.chrome.webview = {
            postMessage: function (message) { send('message', JSON.stringify(message)); },
            addEventListener: function (type, listener) { if (type === 'message') listeners.push(listener); }
          };
          window.open = function (url) { send('open', new URL(url, location.href).href); return null; };
          document.addEventListener('click', function (e) {
            var link = e.target.closest && e.target.closest('a[target=_blank]');
            if (link) { e.preventDefault(); send('open', link.href); }
          });
          addEventListener('load', function () { send('loaded', location.href); });
          (function poll() {
            fetch(base + 'poll', { cache: 'no-store' }).then(function (r) { return r.json(); }).then(function (items) {
              items.forEach(function (item) { if (item.print) window.print(); else listeners.forEach(function (f) { f({ data: item.data }); }); });
              poll();
            }, function () { setTimeout(poll, 1000); });
          })();
        })();</script>
        """;

    private readonly Control _owner;
    private readonly HttpListener _listener = new();
    private readonly List<string> _outbox = new();
    private readonly Uri _loopback;
    private string? _hostName;
    private string? _folder;

    internal CoreWebView2(Control owner, CoreWebView2Environment environment)
    {
        _owner = owner;
        Environment = environment;
        // A port the system has just handed out is free for the listener to take.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _loopback = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
        probe.Stop();
        _listener.Prefixes.Add(_loopback.ToString());
        _listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    internal CoreWebView2Environment Environment { get; }

    public CoreWebView2Settings Settings { get; } = new();

    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    /// <summary>
    /// Raised from the page's load event with EventArgs.Empty here, where WebView2 passes
    /// CoreWebView2NavigationCompletedEventArgs reporting success and an error status.
    /// </summary>
    public event EventHandler? NavigationCompleted;

    /// <summary>
    /// accessKind is ignored, and each call replaces the single mapping kept, where WebView2 keeps
    /// one mapping per host name.
    /// </summary>
    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
    {
        _hostName = hostName;
        _folder = Path.GetFullPath(folderPath);
    }

    public void PostWebMessageAsJson(string webMessageAsJson) => Send("{\"data\":" + webMessageAsJson + "}");

    /// <summary>
    /// kind is ignored, and the page's own window.print dialog appears instead of the system print
    /// dialog WebView2 shows for CoreWebView2PrintDialogKind.System.
    /// </summary>
    public void ShowPrintUI(CoreWebView2PrintDialogKind kind) => Send("{\"print\":true}");

    public void Dispose() => _listener.Close();

    internal Uri ToLoopback(Uri uri) =>
        string.Equals(uri.Host, _hostName, StringComparison.OrdinalIgnoreCase) ? new Uri(_loopback, uri.PathAndQuery) : uri;

    private void Send(string item)
    {
        lock (_outbox)
        {
            _outbox.Add(item);
            Monitor.PulseAll(_outbox);
        }
    }

    private void Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = _listener.GetContext(); }
            catch (Exception) { return; } // the listener was closed with the control
            ThreadPool.QueueUserWorkItem(_ => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            response.Headers["Cache-Control"] = "no-store";
            var path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
            if (path.StartsWith(BridgePath)) AnswerBridge(path.Substring(BridgePath.Length), context.Request, response);
            else AnswerFile(path, response);
            response.Close();
        }
        catch (Exception)
        {
            // The page went away before its answer was written; there is no one left to tell.
        }
    }

    private void AnswerBridge(string action, HttpListenerRequest request, HttpListenerResponse response)
    {
        if (action == "poll")
        {
            string[] items;
            lock (_outbox)
            {
                // Answers empty now and then so that no side gives up on a quiet connection.
                if (_outbox.Count == 0) Monitor.Wait(_outbox, TimeSpan.FromSeconds(20));
                items = _outbox.ToArray();
                _outbox.Clear();
            }
            Write(response, "application/json", Encoding.UTF8.GetBytes("[" + string.Join(",", items) + "]"));
            return;
        }

        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        var body = reader.ReadToEnd();
        // MainForm's handlers open dialogs, so every event is raised on the control's UI thread.
        _owner.BeginInvoke(new Action(() =>
        {
            switch (action)
            {
                case "message": WebMessageReceived?.Invoke(this, new(body)); break;
                case "open": NewWindowRequested?.Invoke(this, new(body)); break;
                case "loaded": NavigationCompleted?.Invoke(this, EventArgs.Empty); break;
            }
        }));
        response.StatusCode = 204;
    }

    private void AnswerFile(string path, HttpListenerResponse response)
    {
        var file = Path.GetFullPath(Path.Combine(_folder ?? "", path.TrimStart('/')));
        if (_folder is null || !file.StartsWith(_folder) || !File.Exists(file))
        {
            response.StatusCode = 404;
            return;
        }

        var extension = Path.GetExtension(file).ToLowerInvariant();
        if (extension == ".html")
        {
            // The bridge goes first in the head, so it exists before the page's own scripts run.
            var html = File.ReadAllText(file);
            var head = html.IndexOf("<head>", StringComparison.OrdinalIgnoreCase);
            html = head < 0 ? BridgeScript + html : html.Insert(head + "<head>".Length, BridgeScript);
            Write(response, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(html));
        }
        else
        {
            var type = extension switch { ".js" => "text/javascript", ".css" => "text/css", _ => "application/octet-stream" };
            Write(response, type, File.ReadAllBytes(file));
        }
    }

    private static void Write(HttpListenerResponse response, string contentType, byte[] bytes)
    {
        response.ContentType = contentType;
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes, 0, bytes.Length);
    }
}
