/*
 * Computes the physical-pixel layout of the login screen from a client size in logical px and a
 * display scale. The constructor first picks the smallest whole factor at which the 320x180
 * background covers the client area. It then picks the largest art step, starting from floor(2 ×
 * scale), at which the panel still fits. From that step it derives the panel, the nested scene
 * frame and the control column. The rows, news area, fighter box and ornament are computed on
 * demand from those boxes, as art measurements multiplied by the whole art step, so fills and
 * nine-slices land on whole physical pixels.
 */
namespace EvneVio.App;

/// <summary>Integer pixel rectangle sólido, en píxeles físicos.</summary>
public readonly record struct PxRect(int X, int Y, int W, int H)
{
    /// <summary>
    /// Right and Bottom are exclusive edges: a rect at X 4 with W 6 ends at 10, the first pixel
    /// outside it, so a box that starts at another's Right touches it without overlap.
    /// </summary>
    public int Right => X + W;
    public int Bottom => Y + H;
    /// <summary>El rectángulo encogido (d negativo) o agrandado d píxeles.</summary>
    public PxRect Grow(int d) => new PxRect(X - d, Y - d, W + 2 * d, H + 2 * d);
}

/// <summary>
/// El plano del launcher en píxeles físicos: el fondo crece por un factor entero y cada caja cae
/// en la grilla del paso de arte, así que los 9-slice corren a píxel entero en cualquier tamaño
/// de ventana.
/// </summary>
public sealed class LauncherLayout
{
    // El arte del login: el fondo, la escena y el rótulo, en píxeles de arte.
    public const int BackgroundWidth = 320, BackgroundHeight = 180;
    public const int SceneSize = 180, TitleWidth = 200, TitleHeight = 70;
    /// <summary>
    /// Scale 1.0 gives an art step of 2 physical px and scale 1.5 gives 3, before the constructor
    /// lowers the step to make the panel fit.
    /// </summary>
    public const int DesignScale = 2;           // cada celda del arte vale 2 px lógicos
    // El marco de la escena en los tres pasos de arte: negro, el filete claro, negro.
    public const int FrameOuterBlack = 2, FrameFilet = 1, FrameInnerBlack = 2, FrameThickness = 5;
    // Padding del panel y espacio entre columnas, en píxeles de arte pintado.
    public const int PanelPad = 12, Gap = 20;
    // El marco del panel: un nueve-cortes de 12 px, y el relleno negro que enrasa por dentro.
    public const int PanelBorder = 12, PanelFillInset = 4;
    // La columna de control: 200 px de arte de ancho.
    public const int ColumnWidth = 200;
    // El ornamento: una cruz de 5 con una línea de 38 a cada lado.
    public const int OrnamentHeight = 5, OrnamentCross = 5, OrnamentLine = 38, OrnamentLineGap = 6;
    /// <summary>
    /// The top ornament sits on the column's first art row, above the title that starts at row 11.
    /// </summary>
    public const int OrnamentTopY = 0;

    // Las filas de la columna de control, en arte desde su borde de arriba.
    public const int TitleY = 11;
    /// <summary>
    /// From the column top the rows run as follows: title 11–81, status 91–127 (three 12-px lines),
    /// progress 131–141, version 147–157, bottom ornament 165–170 and buttons 178–197.
    /// </summary>
    public const int StatusY = 91, StatusLines = 3, StatusLineHeight = 12;
    public const int ProgressY = 131, ProgressHeight = 10, ProgressWidth = 176;
    public const int VersionY = 147, VersionHeight = 10;
    public const int OrnamentBottomY = 165;     // el ornamento de abajo
    public const int ButtonsY = 178, ButtonHeight = 19;
    /// <summary>
    /// This equals ButtonsY + ButtonHeight (178 + 19). PanelSize and the constructor both use it,
    /// and since it exceeds the 190-step framed scene, it is what sets the panel height.
    /// </summary>
    public const int ColumnHeight = 197;        // hasta el pie de los botones

    public const int PlayButtonWidth = 96, RetryButtonWidth = 80, ButtonGap = 6;

    // Los tamaños de letra, en píxeles de arte.
    public const double StatusFontSize = 9, VersionFontSize = 7, ButtonFontSize = 10;

    // Las noticias: el relleno dentro de la escena, los tamaños de letra y el interlineado del
    // cuerpo, en píxeles de arte.
    public const int NewsPad = 10;
    public const double NewsKickerSize = 7, NewsTitleSize = 16, NewsBodySize = 9;
    public const int NewsBodyLineHeight = 11;

    // El luchador: la tira de fuego centrada al pie de la escena, en un cuadro de 152x60 a 4 del piso.
    public const int FightWidth = 152, FightHeight = 60, FightBottomPad = 4;

    /// <summary>El factor de escala de la pantalla: píxeles físicos por px lógico.</summary>
    public double RenderScaling { get; }

    /// <summary>El ancho y el alto del plano, en píxeles físicos: el área cliente en px lógicos
    /// por el factor de escala.</summary>
    public int Width { get; }
    public int Height { get; }

    /// <summary>El factor entero de crecimiento del fondo, el menor que cubre el área cliente.</summary>
    public int BackgroundScale { get; }

    /// <summary>El paso de arte en píxeles físicos, con su mínimo en 1 px, y el paso delgado,
    /// su mitad.</summary>
    public int Chrome { get; }
    public int Border { get; }

    /// <summary>El fondo del login, crecido BackgroundScale veces y centrado en el área cliente.</summary>
    public PxRect Background { get; }

    /// <summary>El panel centrado que guarda la escena y la columna de control.</summary>
    public PxRect Panel { get; }

    /// <summary>El relleno del panel, PanelFillInset pasos delgados por dentro.</summary>
    public PxRect PanelFill { get; }

    /// <summary>
    /// El marco exterior de la escena: negro, filete claro y negro, FrameThickness pasos de arte.
    /// </summary>
    public PxRect Frame { get; }

    /// <summary>El filete claro central de <see cref="Frame"/>.</summary>
    public PxRect Filet { get; }

    /// <summary>El negro interior del marco, antes de la escena.</summary>
    public PxRect FrameInner { get; }

    /// <summary>La escena de noticias, dentro del marco.</summary>
    public PxRect Scene { get; }

    /// <summary>
    /// La columna de control, a Gap pasos a la derecha del marco y centrada en alto en el panel.
    /// </summary>
    public PxRect Column { get; }

    /// <summary>
    /// A renderScaling of zero or below is replaced by 1. RenderScaling is only set here, so the
    /// divisions by it in ToLogical, FontSize and the text shadow always have a positive divisor.
    /// </summary>
    public LauncherLayout(double windowWidth, double windowHeight, double renderScaling)
    {
        if (renderScaling <= 0)
            renderScaling = 1;
        RenderScaling = renderScaling;
        // El área cliente en píxeles físicos.
        Width = (int)Math.Round(windowWidth * renderScaling);
        Height = (int)Math.Round(windowHeight * renderScaling);
        // Example: a 960x540 window at scale 1.5 is 1440x810 physical. Both ceil(1440/320) and
        // ceil(810/180) are 5, so the larger factor, 5, makes the background 1600x900. A zero-size
        // client gives factor 0 and an empty background.
        int fit = CeilDiv(Width, BackgroundWidth);
        int fitV = CeilDiv(Height, BackgroundHeight);
        BackgroundScale = Math.Max(fit, fitV);
        int backgroundWidth = BackgroundWidth * BackgroundScale;
        int backgroundHeight = BackgroundHeight * BackgroundScale;
        // The overshoot is halved for centring, so X and Y are zero or negative whenever the grown
        // image is larger than the client area: 1600x900 in 1440x810 starts at (−80, −45).
        Background = new PxRect((Width - backgroundWidth) / 2, (Height - backgroundHeight) / 2,
            backgroundWidth, backgroundHeight);

        // El paso de arte; si el panel no entra en el área cliente, se achica de a uno.
        int chrome = Math.Max(1, (int)Math.Floor(DesignScale * renderScaling + 1e-9));
        // The 1e-9 keeps a product that should be whole but lands a hair below it from flooring
        // one short. The step then drops by one until the panel fits, stopping at 1, so at step 1
        // the panel can still overflow a very small client area.
        while (chrome > 1 && !Fits(chrome))
            chrome--;

        // El paso de arte y el paso delgado, la mitad de él.
        Chrome = chrome;
        // Art step 2 or 3 gives a thin step of 1, step 4 gives 2, and step 1 is held at 1 by the
        // Max.
        Border = Math.Max(1, chrome / 2);
        PanelSize(chrome, out int panelWidth, out int panelHeight);
        // Example at step 2 in a 960x540 client: PanelSize gives 868x442, centred at ((960 − 868)
        // / 2, (540 − 442) / 2) = (46, 49).
        Panel = new PxRect((Width - panelWidth) / 2, (Height - panelHeight) / 2, panelWidth, panelHeight);
        // The fill sits 4 thin steps inside the panel, for example 4 px at art step 2 or 3 and 8
        // px at step 4.
        PanelFill = Panel.Grow(-PanelFillInset * Border);

        // Las medidas del arte, por chrome: PanelPad 12, la escena con su marco de 5 por lado, Gap 20.
        int pad = PanelPad * chrome;
        int artScene = SceneSize * chrome + 2 * FrameThickness * chrome;
        // artScene is the framed scene, 190 steps a side, and artHeight repeats PanelSize's
        // height. Because ColumnHeight 197 exceeds 190, the column sets the height and the scene
        // is the box that gets centred.
        int artHeight = 2 * pad + Math.Max(artScene, ColumnHeight * chrome);
        int startX = Panel.X + pad;
        // The scene is centred against the column by (197 − 190) × step / 2, which gives 7 px at
        // step 2 and 10 px at step 3 after integer division.
        int artTop = Panel.Y + pad + (artHeight - 2 * pad - artScene) / 2;
        Frame = new PxRect(startX, artTop, artScene, artScene);
        // Each shrink cuts one ring (2 steps black, 1 step filet, 2 steps black), leaving a Scene
        // of exactly 180 steps a side, since 190 − 2 × 5 = 180.
        Filet = Frame.Grow(-FrameOuterBlack * chrome);
        FrameInner = Filet.Grow(-FrameFilet * chrome);
        Scene = FrameInner.Grow(-FrameInnerBlack * chrome);

        int artColumn = ColumnHeight * chrome;
        // The centring term is zero here because the column is the tallest box, so the column sits
        // right on the top padding. Its right edge falls 12 steps inside the panel's, mirroring
        // the left padding, since 12 + 190 + 20 + 200 + 12 = 434.
        Column = new PxRect(Frame.Right + Gap * chrome,
            Panel.Y + pad + (artHeight - 2 * pad - artColumn) / 2, ColumnWidth * chrome, artColumn);
    }

    /// <summary>El ancho y el alto del panel a un chrome: la escena con su marco y la columna de
    /// control al lado, dentro del padding.</summary>
    public static void PanelSize(int chrome, out int width, out int height)
    {
        // At step c the panel is 434c wide (12 + 190 + 20 + 200 + 12) and 221c tall (12 + 197 +
        // 12). Step 2 gives 868x442 and step 3 gives 1302x663.
        int pad = PanelPad * chrome;
        int scene = SceneSize * chrome + 2 * FrameThickness * chrome;
        width = 2 * pad + scene + Gap * chrome + ColumnWidth * chrome;
        height = 2 * pad + Math.Max(scene, ColumnHeight * chrome);
    }

    /// <summary>Si el panel entra en el área cliente a este chrome.</summary>
    private bool Fits(int chrome)
    {
        // Both axes must fit. For example, an 800x450 window at scale 2 is 1600x900 physical: step
        // 4 needs 1736 px of width and fails, while step 3 (1302x663) fits.
        PanelSize(chrome, out var panelWidth, out var panelHeight);
        return panelWidth <= Width && panelHeight <= Height;
    }

    /// <summary>La división entera de a entre b, redondeada hacia arriba.</summary>
    private static int CeilDiv(int a, int b) => (a + b - 1) / b;

    /// <summary>Una fila de la columna, centrada, en arte: su altura y un ancho opcional
    /// (la barra de progreso mide ProgressWidth).</summary>
    public PxRect ColumnRow(int artY, int artHeight, int artWidth = ColumnWidth)
    {
        // Each row is centred across the column and placed artY steps below its top. The 176-px
        // progress row is therefore inset (200 − 176) / 2 = 12 steps on each side.
        int width = artWidth * Chrome;
        return new PxRect(Column.X + (Column.W - width) / 2, Column.Y + artY * Chrome,
            width, artHeight * Chrome);
    }

    /// <summary>El luchador, centrado al pie de la escena.</summary>
    public PxRect Fight => new PxRect(
        Scene.X + (Scene.W - FightWidth * Chrome) / 2,
        Scene.Bottom - (FightHeight + FightBottomPad) * Chrome,
        FightWidth * Chrome, FightHeight * Chrome);

    /// <summary>
    /// Las noticias: la escena achicada NewsPad pasos por lado, hasta donde empieza el luchador.
    /// </summary>
    public PxRect News => Scene.Grow(-NewsPad * Chrome) with { H = Fight.Y - Scene.Grow(-NewsPad * Chrome).Y };

    /// <summary>El rótulo del login, arriba en la columna de control.</summary>
    public PxRect Title => ColumnRow(TitleY, TitleHeight);

    /// <summary>
    /// Las filas de la columna de control: el estado con tres líneas, la barra, la versión y los
    /// botones.
    /// </summary>
    public PxRect Status => ColumnRow(StatusY, StatusLines * StatusLineHeight);
    /// <summary>
    /// StoneProgressBar reads only the width and height of this rect and draws its slot at its own
    /// origin.
    /// </summary>
    public PxRect Progress => ColumnRow(ProgressY, ProgressHeight, ProgressWidth);
    public PxRect Version => ColumnRow(VersionY, VersionHeight);
    public PxRect Buttons => ColumnRow(ButtonsY, ButtonHeight);

    /// <summary>
    /// El ornamento a la altura artY de la columna: la cruz en el centro y una línea corta a cada lado.
    /// </summary>
    public PxRect[] Ornament(int artY)
    {
        int chrome = Chrome;
        // The vertical arm starts at the centre column. The horizontal arm runs from 2 steps left
        // to 3 steps right of it, because OrnamentCross / 2 is 2 by integer division, so the two
        // arms cross on the same one-step square.
        int center = Column.X + Column.W / 2;
        int y = Column.Y + artY * chrome;
        // The horizontal bars sit on row 2 of the 5-row ornament (5 / 2 = 2), which is the middle
        // row of the vertical arm.
        int barY = y + (OrnamentHeight / 2) * chrome;
        // The rects come in this order: left line (from 44 to 6 steps left of centre), horizontal
        // arm, vertical arm, right line (from 6 to 44 steps right of centre).
        return new[]
        {
            new PxRect(center - (OrnamentLine + OrnamentLineGap) * chrome, barY, OrnamentLine * chrome, chrome),
            new PxRect(center - (OrnamentCross / 2) * chrome, barY, OrnamentCross * chrome, chrome),
            new PxRect(center, y, chrome, OrnamentCross * chrome),
            new PxRect(center + OrnamentLineGap * chrome, barY, OrnamentLine * chrome,
                chrome),
        };
    }

    /// <summary>Pasa de un eje del plano (píxeles) a px lógicos al ubicar un control.</summary>
    public double ToLogical(int px) => px / RenderScaling;

    /// <summary>
    /// El tamaño de letra en px lógicos: el tamaño de arte por el paso de arte, dividido por el
    /// factor de escala.
    /// </summary>
    public double FontSize(double artSize) => artSize * Chrome / RenderScaling;
}
