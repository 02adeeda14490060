/*
 * Doublure (stand-in) du contrôle WebView2 de Microsoft.Web.WebView2.WinForms, pour Mono hors Windows.
 * Il affiche en texte brut le document chargé par son CoreWebView2.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    /// <summary>null tant que EnsureCoreWebView2Async n'a pas abouti.</summary>
    public CoreWebView2 CoreWebView2 { get; private set; }

    public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
    {
        CoreWebView2 ??= new CoreWebView2(this);
        return Task.CompletedTask;
    }

    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
        => TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, TextFormatFlags.WordBreak);
}
