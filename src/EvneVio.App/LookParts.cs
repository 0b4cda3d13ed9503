/*
 * Provides the drawing helpers shared by the pixel-art controls. Bitmaps load once per resource
 * URI through a cache. PhysicalPixels is pushed before drawing, so the PxRect coordinates from
 * LauncherLayout act as physical pixels and nothing is interpolated or anti-aliased. DrawNine then
 * cuts a bitmap into nine pieces with corners grown by a whole factor. The text helpers build
 * TextBlocks in the embedded font with a hard shadow one art step long, and StoneButtonStyles
 * clears the background and border of the content presenter in buttons with class stone.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;

namespace EvneVio.App;

/// <summary>
/// Las partes del look: la carga de bitmaps, los 9-slice a escala entera, el pintado a píxel
/// físico, las etiquetas pétreas (fuente empotrada y sombra dura) y el estilo de los botones
/// pétreos.
/// </summary>
public static class LookParts
{
    /// <summary>
    /// The cache is keyed by the full URI string. Entries are created on first request and nothing
    /// here removes them, so every caller shares one Bitmap per asset and must not dispose it.
    /// </summary>
    private static readonly Dictionary<string, Bitmap> Cache = new();

    /// <summary>El bitmap de un recurso avares://, cacheado por la vida de la ventana.</summary>
    public static Bitmap Bitmap(string uri)
    {
        if (!Cache.TryGetValue(uri, out var bitmap))
            Cache[uri] = bitmap = new Bitmap(AssetLoader.Open(new Uri(uri)));
        return bitmap;
    }

    /// <summary>
    /// Pinta en píxeles físicos mientras dura: el contexto va en px lógicos, así que se lo divide
    /// por el factor de escala, sin interpolar los bitmaps y sin suavizar los bordes.
    /// </summary>
    public static IDisposable PhysicalPixels(DrawingContext context, double renderScaling)
    {
        // The render options are pushed first and the transform second. Both disposes them in the
        // reverse order, so the two states pop in the order a stack needs.
        var renderOptions = context.PushRenderOptions(new RenderOptions
        {
            BitmapInterpolationMode = BitmapInterpolationMode.None,
            EdgeMode = EdgeMode.Aliased,
        });
        // Scaling by 1 / scale turns physical coordinates back into logical ones. At scale 1.5, a
        // 3-px rect maps to 2 logical px and lands on exactly 3 device pixels.
        return new Both(context.PushTransform(Matrix.CreateScale(1.0 / renderScaling, 1.0 / renderScaling)),
            renderOptions);
    }

    /// <summary>El PxRect como rectángulo Avalonia.</summary>
    public static Rect R(PxRect r) => new(r.X, r.Y, r.W, r.H);

    /// <summary>Pinta el bitmap entero en el rectángulo.</summary>
    public static void DrawImage(DrawingContext context, Bitmap bitmap, PxRect dest)
    {
        // The source rect is the whole bitmap, stretched to dest. With interpolation off, the
        // result stays even only when dest is a whole multiple of the bitmap size, as Background
        // is.
        context.DrawImage(bitmap, new Rect(0, 0, bitmap.PixelSize.Width, bitmap.PixelSize.Height),
            R(dest));
    }

    /// <summary>
    /// Pinta un 9-slice: las esquinas crecen por scale, los bordes y el centro se estiran hasta
    /// llenar dest. Si el PNG no deja píxeles entre los cortes, el centro toma la columna (o fila)
    /// de justo antes del corte.
    /// </summary>
    public static void DrawNine(DrawingContext context, Bitmap bitmap, PxRect dest,
        (int Left, int Top, int Right, int Bottom) s, int scale)
    {
        // xs and ys hold the four source cut lines per axis. dx and dy hold the matching
        // destination lines: the corner bands are multiplied by scale and the middle band takes
        // whatever is left.
        int pw = bitmap.PixelSize.Width, ph = bitmap.PixelSize.Height;
        var xs = new[] { 0, s.Left, pw - s.Right, pw };
        var ys = new[] { 0, s.Top, ph - s.Bottom, ph };
        // El centro del PNG entre los cortes.
        var col = new[] { s.Left, pw - s.Right };
        var row = new[] { s.Top, ph - s.Bottom };
        // When the cuts meet or cross, the middle band borrows the single column at Left − 1. For
        // example, a 24-px-wide PNG with 12/12 cuts gives col [12, 12], so the middle band uses
        // column 11.
        if (col[1] <= col[0])
        {
            col[0] = Math.Max(0, s.Left - 1);
            col[1] = col[0] + 1;
        }
        if (row[1] <= row[0])
        {
            row[0] = Math.Max(0, s.Top - 1);
            row[1] = row[0] + 1;
        }
        var dx = new[] { dest.X, dest.X + s.Left * scale, dest.Right - s.Right * scale, dest.Right };
        var dy = new[] { dest.Y, dest.Y + s.Top * scale, dest.Bottom - s.Bottom * scale, dest.Bottom };
        for (var i = 0; i < 3; i++)
            for (var j = 0; j < 3; j++)
            {
                // The middle column and row use the possibly adjusted col and row. aw and ah are
                // end coordinates, not sizes, so each source rect spans from ax to aw.
                var ax = i == 1 ? col[0] : xs[i];
                var aw = i == 1 ? col[1] : xs[i + 1];
                var ay = j == 1 ? row[0] : ys[j];
                var ah = j == 1 ? row[1] : ys[j + 1];
                var w = dx[i + 1] - dx[i];
                var h = dy[j + 1] - dy[j];
                // A dest narrower than (Left + Right) × scale leaves the middle band with zero or
                // negative width, so that band is skipped while the corners are still drawn and
                // overlap.
                if (aw <= ax || ah <= ay || w <= 0 || h <= 0)
                    continue;
                context.DrawImage(bitmap, new Rect(ax, ay, aw - ax, ah - ay), new Rect(dx[i], dy[j], w, h));
            }
    }

    /// <summary>
    /// Texto pétreo: la Special Gothic Condensed empotrada, en el color y la alineación dados.
    /// </summary>
    public static TextBlock StoneText(Color color, TextAlignment alignment = TextAlignment.Center) =>
        new()
        {
            FontFamily = LauncherLook.Font,
            Foreground = new SolidColorBrush(color),
            TextAlignment = alignment,
        };

    /// <summary>
    /// La sombra dura del texto: un paso de arte a la derecha y abajo, sin desenfoque, o ninguna
    /// si está apagada o no hay plano.
    /// </summary>
    public static void SetShadow(TextBlock text, LauncherLayout? layout, bool on)
    {
        // Setting Effect to null both when off and when there is no layout lets the same TextBlock
        // switch its shadow on and off.
        if (!on || layout == null)
        {
            text.Effect = null;
            return;
        }
        // The offset is one art step in logical px, which the pixel scale turns back into exactly
        // Chrome physical px. For example, step 3 at scale 1.5 gives 2 logical px, which is 3
        // physical px.
        double d = layout.Chrome / layout.RenderScaling;
        text.Effect = new DropShadowEffect
        {
            OffsetX = d,
            OffsetY = d,
            BlurRadius = 0,
            Color = LauncherLook.TextShadow,
            Opacity = 1,
        };
    }

    /// <summary>
    /// El estilo de los botones de clase stone: el presentador sin fondo ni borde en todos sus
    /// estados.
    /// </summary>
    public static IEnumerable<IStyle> StoneButtonStyles()
    {
        // The empty string stands for the plain state. Each pseudo-class gets its own selector, so
        // the presenter is also made transparent on hover, on press and when disabled.
        foreach (var state in new[] { "", ":pointerover", ":pressed", ":disabled" })
        {
            var style = state.Length == 0
                ? new Style(x => x.OfType<Button>().Class("stone").Template().OfType<ContentPresenter>())
                : new Style(x => x.OfType<Button>().Class("stone").Class(state).Template().OfType<ContentPresenter>());
            style.Setters.Add(new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent));
            style.Setters.Add(new Setter(ContentPresenter.BorderBrushProperty, Brushes.Transparent));
            // The method yields lazily, so each enumeration builds four new Style objects.
            yield return style;
        }
    }

    /// <summary>
    /// Joins two disposables so that PhysicalPixels can return a single using-scope; first is
    /// disposed before second.
    /// </summary>
    private sealed class Both(IDisposable first, IDisposable second) : IDisposable
    {
        public void Dispose()
        {
            first.Dispose();
            second.Dispose();
        }
    }
}
