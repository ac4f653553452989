/*
 * Chooses Portuguese, Filipino or English once, from the current UI culture when the class is
 * first used, and returns each screen string in that language through T. Callers fill the {0} and
 * {1} slots with string.Format. Mb and Tempo turn byte counts and seconds into the short texts of
 * the progress lines.
 */
namespace TalismanClient;

/// <summary>Os textos da tela de download, no idioma do sistema (pt / en / tl).</summary>
internal static class Textos
{
    // "pt" | "en" | "fil"
    private static readonly string Lang = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName switch
    {
        "pt" => "pt",
        "fil" or "tl" => "fil",
        _ => "en",
    };

    /// <summary>
    /// Any language other than pt or fil falls back to English.
    /// </summary>
    private static string T(string pt, string en, string fil) => Lang switch { "pt" => pt, "fil" => fil, _ => en };

    public static string Procurando => T("Procurando atualização...", "Checking for updates...", "Naghahanap ng update...");
    public static string SemConexao => T("Sem conexão com o servidor de atualização ({0}).", "Can't reach the update server ({0}).", "Hindi makakonekta sa update server ({0}).");
    public static string SemEspaco => T("Espaço insuficiente: faltam {0}, livres {1}.", "Not enough disk space: {0} needed, {1} free.", "Kulang ang espasyo: kailangan {0}, bakante {1}.");
    public static string Corrompido => T("{0} chegou corrompido; tente de novo.", "{0} arrived corrupted; please try again.", "Sira ang na-download na {0}; subukan ulit.");
    public static string Falha => T("Falha ao baixar {0}: {1}", "Download of {0} failed: {1}", "Nabigo ang pag-download ng {0}: {1}");
    public static string Baixando => T("Baixando o jogo", "Downloading the game", "Dina-download ang laro");
    public static string Pacote => T("Pacote {0} de {1}", "Package {0} of {1}", "Package {0} sa {1}");
    public static string Restante => T("faltam {0}", "{0} left", "{0} na lang");
    public static string Carregando => T("Carregando...", "Loading...", "Naglo-load...");
    public static string SemArquivos => T("Arquivos do jogo não encontrados: conecte-se à internet e tente de novo.", "Game files not found: connect to the internet and try again.", "Walang nakitang file ng laro: kumonekta sa internet at subukan ulit.");
    public static string TentarDeNovo => T("Tentar de novo", "Try again", "Subukan ulit");

    /// <summary>
    /// Below 1 GiB it shows whole mebibytes, so 157286400 bytes gives 150 MB. From there it shows
    /// gigabytes with two decimals, so 1610612736 gives 1.50 GB, using the current culture's
    /// decimal mark.
    /// </summary>
    public static string Mb(long bytes) => bytes < 1L << 30
        ? $"{bytes / (double)(1L << 20):0} MB"
        : $"{bytes / (double)(1L << 30):0.00} GB";

    public static string Tempo(double seg)
    {
        // NaN arrives from Progresso when the speed is unknown; it prints as --, like infinite or
        // negative values.
        if (double.IsNaN(seg) || double.IsInfinity(seg) || seg < 0) return "--";
        var t = System.TimeSpan.FromSeconds(seg);
        // TotalHours is used so that days roll into hours. For example, 3725 s gives 1h 02min, 100
        // s gives 1min 40s, and 45 s gives 45s.
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours}h {t.Minutes:00}min"
             : t.TotalMinutes >= 1 ? $"{t.Minutes}min {t.Seconds:00}s"
             : $"{t.Seconds}s";
    }
}
