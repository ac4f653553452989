/*
 * Each test gets a fresh temp root with a paks folder and its own Servidor. It runs
 * Updater.RunAsync against that server, then checks the files on disk, the returned error text
 * (null means success) and the server's request log. Status and progress go through Relatos, so
 * every report is already recorded when the task completes. Dispose stops the server and deletes
 * the root.
 */
using System.Text.Json.Nodes;
using TalismanClient;

namespace Launcher.Tests;

public sealed class UpdaterTests : IDisposable
{
    /// <summary>
    /// A new GUID per instance keeps tests apart, because xUnit creates one instance per test.
    /// </summary>
    private readonly string _raiz = Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N"));
    private readonly string _dir;
    private readonly Servidor _srv = new();
    private readonly Relatos<string> _status = new();
    private readonly Relatos<DownloadState> _progresso = new();

    public UpdaterTests()
    {
        _dir = Path.Combine(_raiz, "paks");
        Directory.CreateDirectory(_dir);
    }

    public void Dispose()
    {
        _srv.Dispose();
        Directory.Delete(_raiz, true);
    }

    private Task<string?> Rodar() => Updater.RunAsync(_dir, _srv.Url, _status, _progresso);

    private string Pak(string nome) => Path.Combine(_dir, nome + ".pak");

    private string ManifestLocal() => File.ReadAllText(Path.Combine(_dir, "manifest.json"));

    /// <summary>
    /// A fixed seed gives repeatable contents, and different seeds keep each pak distinct.
    /// </summary>
    private static byte[] Bytes(int n, int semente)
    {
        var b = new byte[n];
        new Random(semente).NextBytes(b);
        return b;
    }

    [Fact]
    public async Task BaixaOsPaksEGuardaOManifestLocal()
    {
        _srv.Paks["a"] = Bytes(300_000, 1);
        _srv.Paks["b"] = Bytes(100_000, 2);

        Assert.Null(await Rodar());

        Assert.Equal(_srv.Paks["a"], File.ReadAllBytes(Pak("a")));
        Assert.Equal(_srv.Paks["b"], File.ReadAllBytes(Pak("b")));
        Assert.Equal(_srv.ManifestDosPaks(), ManifestLocal());
        // A successful run reports only Procurando as status.
        Assert.Equal([Textos.Procurando], _status.Itens);
        Assert.Equal([1, 2], _progresso.Itens.Select(s => s.Index).Distinct());
        Assert.Equal(["a", "b"], _progresso.Itens.Select(s => s.Pak).Distinct());
        // Every report carries 2 paks and 300,000 + 100,000 = 400,000 bytes in total.
        Assert.All(_progresso.Itens, s => Assert.Equal((2, 400_000L), (s.Count, s.Total)));
        Assert.Equal(400_000, _progresso.Itens.Last().Done);

        // A second run with everything already current fetches only the manifest.
        _srv.Pedidos.Clear();
        Assert.Null(await Rodar());
        Assert.Equal(["/manifest.json"], _srv.Pedidos);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task RetomaOTmpPorRange(bool ignoraRange)
    {
        var a = Bytes(200_000, 3);
        _srv.Paks["a"] = a;
        _srv.IgnoraRange = ignoraRange;
        // A 50,000-byte .tmp stands for an interrupted download. The updater must request
        // "bytes=50000-" whether or not the server honours the range, and must remove the .tmp at
        // the end.
        File.WriteAllBytes(Pak("a") + ".tmp", a.Take(50_000).ToArray());

        Assert.Null(await Rodar());

        Assert.Equal(["/manifest.json", "/a.pak bytes=50000-"], _srv.Pedidos);
        Assert.Equal(a, File.ReadAllBytes(Pak("a")));
        Assert.False(File.Exists(Pak("a") + ".tmp"));
    }

    [Fact]
    public async Task ApagaOPakQueOServidorTirou()
    {
        _srv.Paks["a"] = Bytes(1_000, 4);
        _srv.Paks["velho"] = Bytes(1_000, 5);
        Assert.Null(await Rodar());

        _srv.Paks.Remove("velho");
        Assert.Null(await Rodar());

        Assert.False(File.Exists(Pak("velho")));
        Assert.True(File.Exists(Pak("a")));
        Assert.Equal(_srv.ManifestDosPaks(), ManifestLocal());
    }

    [Fact]
    public async Task ErrosVoltamComoMensagensDosTextos()
    {
        // Nothing listens on a fresh free port. Only the text before the first placeholder is
        // compared, because the rest carries the error detail.
        var fora = await Updater.RunAsync(_dir, $"http://127.0.0.1:{Servidor.PortaLivre()}/", _status, _progresso);
        Assert.StartsWith(Textos.SemConexao.Substring(0, Textos.SemConexao.IndexOf('{')), fora);

        // An empty paks object counts as an error, not as "keep nothing".
        _srv.Manifest = "{\"paks\":{}}";
        Assert.Equal(string.Format(Textos.SemConexao, "manifest.json sem paks"), await Rodar());

        // Uma pasta irmã cujo nome começa igual também fica de fora; nada é apagado nem escrito.
        File.WriteAllBytes(Pak("local"), [1]);
        _srv.Manifest = "{\"paks\":{\"../paks2/x\":{\"sha256\":\"00\",\"size\":1}}}";
        // local.pak is not in the manifest but survives, so names are checked before old paks are
        // removed.
        Assert.Equal(string.Format(Textos.SemConexao, "manifest.json com nome de pak inválido"), await Rodar());
        Assert.Equal([Pak("local")], Directory.GetFiles(_raiz, "*", SearchOption.AllDirectories));
    }

    [Fact(Timeout = 60_000)]
    public async Task TentaDeNovoQuandoOServidorNaoResponde()
    {
        _srv.Paks["a"] = Bytes(1_000, 7);
        // The first .pak request gets no reply, and the test expects a second one. The 60-second
        // Timeout bounds the wait.
        _srv.SemResposta = 1;

        Assert.Null(await Rodar());

        Assert.Equal(_srv.Paks["a"], File.ReadAllBytes(Pak("a")));
        Assert.Equal(2, _srv.Pedidos.Count(p => p == "/a.pak"));
    }

    [Fact]
    public async Task PakCorrompidoNaoFicaNaPasta()
    {
        _srv.Paks["a"] = Bytes(1_000, 6);
        // The declared sha256 does not match the bytes the server sends.
        _srv.Manifest = "{\"paks\":{\"a\":{\"sha256\":\"" + new string('0', 64) + "\",\"size\":1000}}}";

        Assert.Equal(string.Format(Textos.Corrompido, "a.pak"), await Rodar());

        Assert.Empty(Directory.GetFiles(_dir, "a.pak*"));
        // Three requests are expected before Corrompido is returned, and neither a.pak nor its
        // .tmp may remain.
        Assert.Equal(3, _srv.Pedidos.Count(p => p == "/a.pak"));
    }
}
