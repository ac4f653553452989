using System.Configuration;

namespace TalismanClient;

// Abre a janela com a TelaDownload e roda o Updater nela; o botão de tentar de novo roda outra vez.
internal static class Program
{
    [STAThread]
    private static void Main()
    {
        var paksDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "paks");
        Directory.CreateDirectory(paksDir);
        var updateUrl = ConfigurationManager.AppSettings["UpdateUrl"];

        TelaDownload tela = null!;
        tela = new TelaDownload(Atualizar);
        // 700 x 740 cabe a barra de 620 px e a arte de 560 px.
        var janela = new Form { ClientSize = new Size(700, 740), Controls = { tela } };
        janela.Shown += (_, _) => Atualizar();
        Application.Run(janela);

        async void Atualizar()
        {
            var err = await Updater.RunAsync(paksDir, updateUrl,
                new Progress<string>(t => tela.Mensagem(t)), new Progress<DownloadState>(tela.Progresso));
            // Progress<T> posta os relatórios; o Yield põe a mensagem final depois do último.
            await Task.Yield();
            tela.Mensagem(err ?? Textos.Carregando, erro: err is not null);
        }
    }
}
