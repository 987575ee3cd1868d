using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalriVo.Services;

/// <summary>
/// The program's own web server on the loopback address for the Suche-Test: it serves the
/// checklist page, the expectations manifest, the data file (read and saved by the page) and the
/// evaluation report.
/// </summary>
public static class MasterSearchTestHostService
{
    private static readonly object Gate = new();
    private static HttpListener? _listener;

    public static Task EnsureServerRunningAsync()
    {
        lock (Gate)
        {
            if (_listener is { IsListening: true })
                return Task.CompletedTask;

            MasterSearchTestService.EnsureExpectations();
            var listener = new HttpListener();
            listener.Prefixes.Add(MasterSearchTestService.BaseUrl + "/");
            listener.Start();
            _listener = listener;
            _ = Task.Run(() => ServeAsync(listener));
            AppDiagnostics.Log("SUCHE-TEST", "Server gestartet: " + MasterSearchTestService.BaseUrl);
        }

        return Task.CompletedTask;
    }

    private static async Task ServeAsync(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
            {
                return;
            }

            try
            {
                Handle(context.Request, context.Response);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or HttpListenerException)
            {
                AppDiagnostics.LogException("SUCHE-TEST", ex, context.Request.RawUrl);
                context.Response.StatusCode = 500;
            }
            finally
            {
                context.Response.Close();
            }
        }
    }

    private static void Handle(HttpListenerRequest request, HttpListenerResponse response)
    {
        var path = request.Url?.AbsolutePath ?? "";
        if (path == "/" + MasterSearchTestService.DataFileName && request.HttpMethod == "PUT")
        {
            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            var body = reader.ReadToEnd();
            try
            {
                if (JsonNode.Parse(body) is not JsonObject)
                    throw new JsonException("Kein JSON-Objekt.");
            }
            catch (JsonException)
            {
                response.StatusCode = 400;
                return;
            }

            Directory.CreateDirectory(BoardStore.BoardRoot);
            File.WriteAllText(MasterSearchTestService.DataFilePath, body, Encoding.UTF8);
            response.StatusCode = 204;
            return;
        }

        if (request.HttpMethod != "GET")
        {
            response.StatusCode = 405;
            return;
        }

        byte[]? content;
        string type;
        if (path == "/" + MasterSearchTestService.TestHtmlFileName)
            (content, type) = (MasterSearchTestService.ReadResource(MasterSearchTestService.TestHtmlFileName), "text/html; charset=utf-8");
        else if (path == "/" + MasterSearchTestService.DataFileName)
            (content, type) = (ReadIfExists(MasterSearchTestService.DataFilePath), "application/json; charset=utf-8");
        else if (path == "/tools/" + Path.GetFileName(MasterSearchTestEvaluationService.ExpectationsPath))
            (content, type) = (ReadIfExists(MasterSearchTestEvaluationService.ExpectationsPath), "application/json; charset=utf-8");
        else if (path == "/" + Path.GetFileName(MasterSearchTestEvaluationService.ReportHtmlPath))
            (content, type) = (ReadIfExists(MasterSearchTestEvaluationService.ReportHtmlPath), "text/html; charset=utf-8");
        else
            (content, type) = (null, "");

        if (content is null)
        {
            response.StatusCode = 404;
            return;
        }

        response.ContentType = type;
        response.Headers["Cache-Control"] = "no-store";
        response.ContentLength64 = content.Length;
        response.OutputStream.Write(content);
    }

    private static byte[]? ReadIfExists(string path) => File.Exists(path) ? File.ReadAllBytes(path) : null;
}
