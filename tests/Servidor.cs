/*
 * Runs a small HttpListener on a free loopback port that serves manifest.json and .pak files from
 * the in-memory Paks, and logs each request path with its Range header in Pedidos so tests can
 * check exactly what the updater asked for. The constructor starts the listener and the Atender
 * loop on the thread pool. Tests set Paks, Manifest, IgnoraRange and SemResposta before running
 * the updater. Dispose closes the listener, which ends the loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Launcher.Tests;

// Servidor de atualização mínimo em 127.0.0.1: manifest.json calculado dos Paks (ou o Manifest
// dado) e os .pak, com Range a menos que IgnoraRange.
internal sealed class Servidor : IDisposable
{
    private readonly HttpListener _http = new();
    public readonly Dictionary<string, byte[]> Paks = new();
    public readonly List<string> Pedidos = new();
    public string? Manifest;
    public bool IgnoraRange;
    public int SemResposta; // quantos pedidos de .pak ficam sem resposta, como um servidor parado
    /// <summary>
    /// Set once per instance from PortaLivre; HttpListener prefixes must end with "/".
    /// </summary>
    public string Url { get; } = $"http://127.0.0.1:{PortaLivre()}/";

    public Servidor()
    {
        _http.Prefixes.Add(Url);
        _http.Start();
        _ = Task.Run(Atender);
    }

    public static int PortaLivre()
    {
        // Port 0 lets the OS pick a free port, and the listener is stopped so HttpListener can
        // bind that port.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int porta = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return porta;
    }

    public string ManifestDosPaks()
    {
        var paks = new JsonObject();
        using var sha = SHA256.Create();
        foreach (var p in Paks)
            paks[p.Key] = new JsonObject
            {
                ["sha256"] = BitConverter.ToString(sha.ComputeHash(p.Value)).Replace("-", "").ToLowerInvariant(),
                ["size"] = p.Value.LongLength,
            };
        // Tests compare the updater's local manifest.json with this exact string, so the updater
        // must save the manifest text as it was served.
        return new JsonObject { ["paks"] = paks }.ToJsonString();
    }

    private async Task Atender()
    {
        while (true)
        {
            HttpListenerContext ctx;
            // Closing the listener in Dispose makes GetContextAsync throw, and catching it ends
            // the loop.
            try { ctx = await _http.GetContextAsync(); }
            catch (Exception) { return; }
            var caminho = ctx.Request.Url.AbsolutePath;
            var range = ctx.Request.Headers["Range"];
            // Entries look like "/a.pak bytes=50000-". The lock is needed because this loop runs
            // on a pool thread while tests read and clear the list.
            lock (Pedidos) Pedidos.Add(caminho + (range is null ? "" : " " + range));
            // The context is never answered or closed, so the client sees a server that accepted
            // the request but never replies. With SemResposta = 1, only the first .pak request is
            // dropped.
            if (caminho.EndsWith(".pak") && SemResposta > 0) { SemResposta--; continue; }

            byte[] corpo;
            // For "/a.pak", Substring(1, 6 - 5) yields the key "a".
            if (caminho == "/manifest.json")
                corpo = Encoding.UTF8.GetBytes(Manifest ?? ManifestDosPaks());
            else if (caminho.EndsWith(".pak") && Paks.TryGetValue(caminho.Substring(1, caminho.Length - 5), out var pak))
            {
                corpo = pak;
                // With IgnoraRange, the whole pak comes back with status 200 despite the header,
                // and the resume test still expects a correct file.
                if (range is not null && !IgnoraRange)
                {
                    // Only the open-ended form "bytes=N-" is parsed. For "bytes=50000-" on a
                    // 200,000-byte pak, the reply is 206 with the last 150,000 bytes and "bytes
                    // 50000-199999/200000".
                    int inicio = int.Parse(range.Substring("bytes=".Length).TrimEnd('-'));
                    corpo = pak.Skip(inicio).ToArray();
                    ctx.Response.StatusCode = 206;
                    ctx.Response.Headers["Content-Range"] = $"bytes {inicio}-{pak.Length - 1}/{pak.Length}";
                }
            }
            else
            {
                ctx.Response.StatusCode = 404;
                corpo = [];
            }
            // The length is set before the body is written, and Close finishes the response.
            ctx.Response.ContentLength64 = corpo.Length;
            await ctx.Response.OutputStream.WriteAsync(corpo, 0, corpo.Length);
            ctx.Response.Close();
        }
    }

    public void Dispose() => _http.Close();
}

// Guarda cada relato na hora em que chega; Progress<T> postaria e poderia chegar depois do fim.
internal sealed class Relatos<T> : IProgress<T>
{
    /// <summary>
    /// Report adds in the caller's thread at once, with no synchronization context involved.
    /// </summary>
    public readonly List<T> Itens = new();
    public void Report(T valor) => Itens.Add(valor);
}
