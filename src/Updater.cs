/*
 * Brings the local pak folder in line with the site's manifest.json and returns null on success or
 * a formatted message on the first failure. The remote manifest lists each pak name with its
 * sha256 and size. RunAsync first deletes local paks the manifest no longer lists. It then picks
 * out the stale paks, checks free disk space and downloads each stale pak through DownloadAsync,
 * with retries. DownloadAsync resumes from a .tmp file and checks the hash before the file
 * replaces the pak. After each pak succeeds, its entry is written to the local manifest, so an
 * interrupted run only redoes unfinished paks.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TalismanClient;

// Baixa só os .pak que estão defasados (manifest.json do site),
// verifica SHA-256, retoma por Range e guarda o manifest local
// por arquivo, de modo que uma queda pelo meio não obriga o
// download tudo de novo.
internal static class Updater
{
    /// <summary>
    /// The timeout is infinite because each call brings its own limit: 30 s for the manifest and
    /// for response headers, and 60 s of silence between body reads.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>
    /// Failed attempts are followed by waits of 3 s and then 6 s (3 * t); there is no wait after
    /// the last attempt.
    /// </summary>
    private const int Tentativas = 3;

    public static async Task<string?> RunAsync(
        string paksDir,
        string updateUrl,
        IProgress<string> status,
        IProgress<DownloadState> progress)
    {
        var baseUrl = updateUrl.TrimEnd('/') + "/";
        JsonObject remoto;
        try
        {
            status.Report(Textos.Procurando);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            remoto = JsonNode.Parse(
                    await Http.GetStringAsync(baseUrl + "manifest.json", cts.Token))!
                .AsObject();
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        {
            return string.Format(Textos.SemConexao, e.Message);
        }

        // Each entry maps a pak name to an object that must carry "sha256" and "size".
        if (remoto["paks"] is not JsonObject paks || paks.Count == 0)
            return string.Format(Textos.SemConexao, "manifest.json sem paks");

        // Rejects names that would resolve outside paksDir, such as "../x".
        if (paks.Any(p => !DentroDe(paksDir, p.Key)))
            return string.Format(Textos.SemConexao, "manifest.json com nome de pak inválido");

        var localPath = Path.Combine(paksDir, "manifest.json");
        // A missing or unreadable local manifest gives an empty object, which makes every pak
        // count as stale.
        var local = LerLocal(localPath);

        // O que o site apagou some também aqui; sem isso um arquivo
        // que deixou de existir continuaria no jogo para sempre.
        foreach (var pak in Directory.GetFiles(paksDir, "*.pak"))
            if (!paks.ContainsKey(Path.GetFileNameWithoutExtension(pak)))
            {
                File.Delete(pak);
                local.Remove(Path.GetFileNameWithoutExtension(pak));
            }

        // Saved right after pruning, so deleted entries are gone from disk even if a download
        // below fails.
        GravarLocal(localPath, local);

        // A pak is stale if its recorded hash differs, its file is missing, or its length differs.
        // A matching hash with a file one byte short still counts as stale.
        var stale = paks.Where(p =>
            local[p.Key]?["sha256"]?.GetValue<string>() != p.Value!["sha256"]!.GetValue<string>()
            || !File.Exists(Path.Combine(paksDir, p.Key + ".pak"))
            || new FileInfo(Path.Combine(paksDir, p.Key + ".pak")).Length != p.Value["size"]!.GetValue<long>()).ToList();

        long total = stale.Sum(p => p.Value!["size"]!.GetValue<long>());
        long feitoDePartida = stale.Sum(p => TmpLength(Path.Combine(paksDir, p.Key + ".pak")));
        long livre = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(paksDir))!).AvailableFreeSpace;
        // Keeps a 64 MiB margin. With 500 MiB to fetch and 200 MiB already in .tmp partials, at
        // least 364 MiB must be free.
        if (total - feitoDePartida + 64L * 1024 * 1024 > livre)
            return string.Format(Textos.SemEspaco, Textos.Mb(total - feitoDePartida), Textos.Mb(livre));

        long feito = 0;
        var relogio = Stopwatch.StartNew();
        // Counts bytes received in this run across all attempts and is never reset. Divided by
        // total elapsed time, it gives an average speed.
        long baseVel = 0;

        for (int i = 0; i < stale.Count; i++)
        {
            var (name, info) = stale[i];
            long size = info!["size"]!.GetValue<long>();

            string? err = null;
            for (int t = 1; t <= Tentativas; t++)
            {
                // agora is an absolute offset within the pak, resumed bytes included, so overall
                // progress is antes + agora.
                long antes = feito;
                err = await DownloadAsync(
                    baseUrl + name + ".pak",
                    Path.Combine(paksDir, name + ".pak"),
                    size,
                    info["sha256"]!.GetValue<string>(),
                    (agora, novos) =>
                    {
                        baseVel += novos;
                        // The 0.5 s floor keeps the first chunks from reporting a huge speed.
                        var seg = Math.Max(relogio.Elapsed.TotalSeconds, 0.5);
                        progress.Report(new DownloadState(name, i + 1, stale.Count, antes + agora, total, baseVel / seg));
                    });
                if (err is null) break;
                feito = antes;
                if (t < Tentativas) await Task.Delay(TimeSpan.FromSeconds(3 * t));
            }
            // Paks finished earlier are already recorded locally, so the next run skips them.
            if (err is not null) return err;
            feito += size;

            // Cloned because a JsonNode can have only one parent, and info still belongs to the
            // remote paks object.
            local[name] = info.DeepClone();
            GravarLocal(localPath, local);
        }

        return null;
    }

    private static bool DentroDe(string dir, string name)
    {
        // An empty dir means the current directory; trimming the separator lets the check below
        // append exactly one.
        var baseFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(string.IsNullOrEmpty(dir) ? "." : dir));
        var full = Path.GetFullPath(Path.Combine(baseFull, name + ".pak"));
        // The separator in the prefix keeps a sibling such as "paks2" from passing when the base
        // is "paks".
        return full.StartsWith(baseFull + Path.DirectorySeparatorChar, StringComparison.Ordinal);
    }

    private static JsonObject LerLocal(string path)
    {
        try
        {
            if (File.Exists(path) && JsonNode.Parse(File.ReadAllText(path))?["paks"] is JsonObject o)
                return (JsonObject)o.DeepClone();
            return [];
        }
        catch (Exception e) when (e is JsonException or IOException)
        {
            return [];
        }
    }

    private static void GravarLocal(string path, JsonObject local)
    {
        // Writing to a .tmp file and then moving it over the original means a crash mid-write
        // leaves the previous manifest intact.
        File.WriteAllText(path + ".tmp", new JsonObject { ["paks"] = local.DeepClone() }.ToJsonString());
        File.Move(path + ".tmp", path, true);
    }

    // O .tmp é mantido entre tentativas e tambem entre aberturas do
    // launcher. O hash é recalculado do zero lendo o .tmp antes de
    // continuar, para a soma bater mesmo com os pedaços de antes.
    private static long TmpLength(string dest)
        => File.Exists(dest + ".tmp") ? new FileInfo(dest + ".tmp").Length : 0;

    private static async Task<string?> DownloadAsync(
        string url,
        string dest,
        long size,
        string sha,
        Action<long, long> onBytes)
    {
        string tmp = dest + ".tmp";
        long start = TmpLength(dest);
        // A partial file longer than the expected size cannot be a prefix of the pak, so it is
        // dropped.
        if (start > size) { File.Delete(tmp); start = 0; }

        try
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

            var buf = new byte[1 << 20];
            // The partial is hashed first so that the final digest covers the whole file.
            if (start > 0)
            {
                using var seed = File.OpenRead(tmp);
                int n;
                while ((n = await seed.ReadAsync(buf)) > 0) hash.AppendData(buf, 0, n);
            }

            // When the partial already has all size bytes, no request is made and only the hash is
            // checked.
            if (start < size)
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                if (start > 0) req.Headers.Range = new RangeHeaderValue(start, null);

                // Like the manifest, the response headers get 30 s; a stalled server ends this attempt.
                using var cabecalho = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                // ResponseHeadersRead streams the body instead of buffering it; the 30 s token
                // only limits the wait for headers.
                using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cabecalho.Token);
                resp.EnsureSuccessStatusCode();

                // Um servidor que ignore o Range devolve 200 e o arquivo
                // inteiro; aí o parcial antigo vira lixo e o hash junto.
                if (start > 0 && resp.StatusCode != HttpStatusCode.PartialContent)
                {
                    // With start at 0, the output below opens with Create and truncates the old
                    // partial. GetHashAndReset throws away the partial's bytes.
                    start = 0;
                    hash.GetHashAndReset();
                }

                using (var input = await resp.Content.ReadAsStreamAsync())
                using (var output = new FileStream(tmp, start > 0 ? FileMode.Append : FileMode.Create))
                {
                    long got = start;
                    // Acts as an idle timeout: a steady but slow download keeps going, while 60 s
                    // without data cancels the read.
                    using var ct = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                    int n;
                    while ((n = await input.ReadAsync(buf, ct.Token)) > 0)
                    {
                        ct.CancelAfter(TimeSpan.FromSeconds(60)); // a cada leitura, não uma só vez
                        hash.AppendData(buf, 0, n);
                        await output.WriteAsync(buf.AsMemory(0, n));
                        got += n;
                        onBytes(got, n);
                    }
                }
            }

            // Compared ordinally, so the manifest's sha256 must be lowercase hex.
            string digest = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
            if (digest != sha)
            {
                // Without the bad partial, the next attempt starts from byte zero.
                File.Delete(tmp);
                return string.Format(Textos.Corrompido, Path.GetFileName(dest));
            }

            // The old pak is replaced only after the hash matches.
            File.Move(tmp, dest, true);
            return null;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or OperationCanceledException or IOException)
        {
            // On these errors the .tmp file is kept, so the next attempt or launch resumes from
            // it.
            return string.Format(Textos.Falha, Path.GetFileName(dest), e.Message);
        }
    }
}
