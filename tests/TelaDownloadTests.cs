/*
 * Shows a TelaDownload in a Form and checks that its single child button appears after an error
 * message, calls the retry action once when clicked, and hides again once progress arrives.
 */
using TalismanClient;

namespace Launcher.Tests;

public sealed class TelaDownloadTests
{
    [Fact]
    public void TentarDeNovoSoApareceNoErro()
    {
        int chamadas = 0;
        using var janela = new Form();
        var tela = new TelaDownload(() => chamadas++);
        janela.Controls.Add(tela);
        // WinForms reports Visible as false for controls whose form is not shown.
        janela.Show();
        var botao = Assert.IsType<Button>(Assert.Single(tela.Controls.Cast<Control>()));

        tela.Mensagem("falhou", erro: true);
        Assert.True(botao.Visible);
        botao.PerformClick();
        Assert.Equal(1, chamadas);

        tela.Progresso(new DownloadState("a", 1, 2, 10, 100, 5));
        Assert.False(botao.Visible);
    }
}
