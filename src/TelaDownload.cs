/*
 * Draws the download screen as one owner-painted, double-buffered control. Mensagem and Progresso
 * only store the title, status line, detail line and bar fraction, then call Invalidate. OnPaint
 * then lays everything out from the current client size. A negative fraction hides the bar. The
 * retry button is the only child control; it is shown only after an error message and is
 * re-centred on each paint.
 */
using Microsoft.Web.WebView2.Core;

namespace TalismanClient;

/// <summary>O que a shell mostra para o jogador enquanto o download roda: a barra de progresso,
///  as mensagens de estado e o botão de tentar de novo.</summary>
internal sealed class TelaDownload : Control
{
    private static readonly Color Ouro  = Color.FromArgb(214, 180, 110);
    private static readonly Color Texto = Color.FromArgb(240, 230, 200);
    private static readonly Image? Arte = LoadArte();

    private static Image? LoadArte()
    {
        using var s = typeof(TelaDownload).Assembly.GetManifestResourceStream("arte_loading.png");
        // The resource bytes are copied into a MemoryStream that stays open, because an Image
        // built by FromStream needs its stream for its whole life, while the resource stream is
        // closed by the using.
        return s is null ? null : Image.FromStream(new MemoryStream(ReadAll(s)));
    }
    private static byte[] ReadAll(Stream s) { using var m = new MemoryStream(); s.CopyTo(m); return m.ToArray(); }

    private readonly Button _retry;
    private string _titulo = "", _linha = "", _detalhe = "";
    private double _frac = -1; // -1 = sem barra (verificando / só mensagem)

    public TelaDownload(Action onRetry)
    {
        DoubleBuffered = true;
        BackColor = Color.Black;
        Dock = DockStyle.Fill;
        _retry = new Button
        {
            Text = Textos.TentarDeNovo, Visible = false, AutoSize = true,
            FlatStyle = FlatStyle.Flat, ForeColor = Texto, BackColor = Color.FromArgb(40, 30, 15),
            Font = new Font("Segoe UI", 11f),
        };
        _retry.FlatAppearance.BorderColor = Ouro;
        // The click only calls the callback given to the constructor; the retry itself happens in
        // the caller.
        _retry.Click += (_, _) => onRetry();
        Controls.Add(_retry);
    }

    public void Mensagem(string texto, bool erro = false)
    {
        _titulo = ""; _linha = texto; _detalhe = ""; _frac = -1;
        _retry.Visible = erro;
        Invalidate();
    }

    public void Progresso(DownloadState s)
    {
        _titulo = Textos.Baixando;
        // Progress runs from 0 to 1; for example, 150 MB done of 600 MB gives 0.25, shown as 25%.
        // A total of zero shows an empty bar instead of hiding it.
        _frac = s.Total > 0 ? Math.Clamp(s.Done / (double)s.Total, 0, 1) : 0;
        _linha = $"{string.Format(Textos.Pacote, s.Index, s.Count)}  ·  {Textos.Mb(s.Done)} / {Textos.Mb(s.Total)}  ·  {_frac * 100:0}%";
        // Remaining time is the bytes left divided by the speed; for example, 400 MB at 4 MB/s
        // gives 100 s, shown as 1min 40s. At 1 B/s or less it is NaN, which Tempo prints as --.
        double restante = s.BytesPerSec > 1 ? (s.Total - s.Done) / s.BytesPerSec : double.NaN;
        _detalhe = Textos.Mb((long)s.BytesPerSec) + "/s  ·  " + string.Format(Textos.Restante, Textos.Tempo(restante));
        _retry.Visible = false;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        int w = ClientSize.Width, h = ClientSize.Height;
        // The bar is at most 620 px wide and otherwise leaves 40 px on each side. Everything below
        // the art is placed relative to artBottom, which sits 150 px above the bottom edge.
        int barW = Math.Min(620, w - 80), barH = 18;
        int artBottom = h - 150;

        // Arte do jogo atrás da barra.
        if (Arte is { } art)
        {
            // The art size is the smaller of the free height and the width capped at 560. The art
            // is drawn with its aspect ratio kept, and is skipped at 80 px or less.
            int artSize = Math.Min(artBottom - 30, Math.Min(w, 560));
            if (artSize > 80)
                g.DrawImage(art, (w - artSize) / 2, Math.Max(10, artBottom - 20 - artSize), artSize, artSize * art.Height / art.Width);
        }

        using var titleFont = new Font("Segoe UI Semibold", 15f);
        using var bodyFont = new Font("Segoe UI", 11f);
        using var textBrush = new SolidBrush(Texto);
        using var dimBrush = new SolidBrush(Color.FromArgb(190, Texto));
        using var centered = new System.Drawing.StringFormat { Alignment = System.Drawing.StringAlignment.Center };
        if (_titulo.Length > 0) g.DrawString(_titulo, titleFont, textBrush, new RectangleF(0, artBottom - 6, w, 30), centered);

        var barRect = new Rectangle((w - barW) / 2, artBottom + 30, barW, barH);
        if (_frac >= 0)
        {
            using var track = new SolidBrush(Color.FromArgb(20, 16, 10));
            g.FillRectangle(track, barRect);
            // The filled width is truncated, so a 620 px bar at 0.25 fills 155 px.
            int filled = (int)(barRect.Width * _frac);
            if (filled > 0)
            {
                using var fill = new System.Drawing.Drawing2D.LinearGradientBrush(
                    new Rectangle(barRect.X, barRect.Y, Math.Max(filled, 1), barH),
                    Color.FromArgb(240, 210, 140), Color.FromArgb(150, 105, 40), System.Drawing.Drawing2D.LinearGradientMode.Vertical);
                g.FillRectangle(fill, barRect.X, barRect.Y, filled, barH);
            }
            using var border = new Pen(Ouro, 1.5f);
            g.DrawRectangle(border, barRect);
        }

        // Without a bar, the status line moves up into the bar's place.
        int textTop = _frac >= 0 ? barRect.Bottom + 10 : artBottom + 30;
        g.DrawString(_linha, bodyFont, textBrush, new RectangleF(20, textTop, w - 40, 60), centered);
        if (_detalhe.Length > 0)
            g.DrawString(_detalhe, bodyFont, dimBrush, new RectangleF(0, textTop + 26, w, 26), centered);
        // Placing the button on every paint keeps it centred under the text after resizes.
        _retry.Location = new Point((w - _retry.Width) / 2, textTop + 60);
    }

    protected override void OnResize(EventArgs e) { base.OnResize(e); Invalidate(); }
}
