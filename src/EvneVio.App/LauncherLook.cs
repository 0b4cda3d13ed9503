/*
 * Holds the constants the launcher's controls read: asset paths under one resource base,
 * nine-slice cut sizes, animation timings, the window size, the Spanish interface texts and the
 * palette. Two switch methods turn a LauncherException into the status text shown after a failed
 * update or a failed launch.
 */
using Avalonia;
using Avalonia.Media;
using EvneVio.Core;

namespace EvneVio.App;

/// <summary>
/// El look del launcher: las rutas del arte y de la fuente, los cortes de los 9-slice, las medidas
/// de la barra de progreso, el tamaño de la ventana, los textos y los colores.
/// </summary>
public static class LauncherLook
{
    /// <summary>
    /// Every asset path and the font URI below are built by appending to this base, so it must keep
    /// its trailing slash.
    /// </summary>
    private const string Assets = "avares://EvneVio/Assets/Look/";
    // El fondo y el rótulo del login.
    public const string BackgroundAsset = Assets + "login_background.png";
    public const string TitleAsset = Assets + "login_title.png";
    // El marco del panel, un 9-slice con cortes de 12 px.
    public const string PanelBorderAsset = Assets + "frame_round9.png";
    /// <summary>
    /// Cut sizes are in source pixels. The backdrop draws this border at the thin step Border, so
    /// at Border 1 the corners stay 12 physical px.
    /// </summary>
    public static readonly (int Left, int Top, int Right, int Bottom) PanelBorderSlices = (12, 12, 12, 12);

    // La piedra de los botones, suelta y apretada.
    public const string ButtonAsset = Assets + "button9.png";
    public const string ButtonPressedAsset = Assets + "button9_pressed.png";
    /// <summary>
    /// The top cut is 7 px and the bottom cut 5 px. The button face draws at the art step, so at
    /// step 2 the top corners are 12x14 physical px and the bottom ones 12x10.
    /// </summary>
    public static readonly (int Left, int Top, int Right, int Bottom) ButtonSlices = (6, 7, 6, 5);
    // El hueco de la barra de progreso.
    public const string SlotAsset = Assets + "slot9.png";
    /// <summary>
    /// The progress bar draws these cuts at the art step, so at step 2 each corner is 8x8 physical
    /// px.
    /// </summary>
    public static readonly (int Left, int Top, int Right, int Bottom) SlotSlices = (4, 4, 4, 4);

    /// <summary>
    /// This is an Avalonia font URI: the asset base plus the Fonts folder, then, after '#', the
    /// family name to find among the font files there.
    /// </summary>
    public static readonly FontFamily Font = new(Assets + "Fonts#Special Gothic Condensed");

    // La tira de cuadros del luchador y su tiempo por cuadro.
    public const string FightAsset = Assets + "fight_strip.png";
    /// <summary>
    /// A frame time of 50 ms means 20 frames per second.
    /// </summary>
    public const int FightFrameMilliseconds = 50;

    // El relleno de la barra: su margen dentro del hueco y el bloque que rebota en el estado
    // indeterminado.
    public const int ProgressFillInset = 3;
    /// <summary>
    /// StoneProgressBar reads these three values: its fill sits 3 art steps inside the slot, its
    /// indeterminate block is one fifth of the inner width, and each 100 ms tick moves the block 4
    /// art steps.
    /// </summary>
    public const int IndeterminateBlockFraction = 5;
    public const int IndeterminateStep = 4;
    public const int IndeterminateStepMilliseconds = 100;

    /// <summary>
    /// The logical window is three times the 320x180 background. At scale 1 this gives background
    /// factor 3 and art step 2, and the 868x442 panel fits.
    /// </summary>
    public const double WindowWidth = 960;
    public const double WindowHeight = 540;
    public const string NewsHeading = "NOTICIAS";
    public const string NewsTitleText = "PRE-ALFA";
    public const string NewsBodyText = "Estamos en una etapa donde nuestro objetivo es pulir al máximo las mecánicas de jugador contra jugador, es por eso que notarás que los biomas están adaptados para dicho objetivo.\n¡Gracias por ayudarnos!";

    public const string WindowTitle = "Bellart Online";

    public const string PlayButton = "Jugar";
    public const string RetryButton = "Reintentar";
    public const string InstalledPrefix = "Versión instalada: ";
    public const string NotInstalled = "Sin versión instalada";

    public const string Checking = "Buscando actualizaciones...";
    public const string Downloading = "Descargando";
    public const string Assembling = "Armando la versión...";
    public const string Applying = "Aplicando...";
    public const string UpToDate = "El juego está al día.";
    public const string Updated = "Actualizado.";
    public const string Offline = "Sin conexión: se juega la versión instalada.";
    public const string RestartingLauncher = "Launcher actualizado, reiniciando...";
    /// <summary>
    /// This is only the prefix: ForPlayFailure appends the exception message to it.
    /// </summary>
    public const string LaunchFailed = "No se pudo abrir el juego: ";
    public const string Verifying = "Verificando los archivos del juego...";
    public const string RepairFailed =
        "Hay archivos del juego modificados y no se pudieron reparar: conectate y probá de nuevo.";

    public const int RepairNoticeMilliseconds = 2500;

    /// <summary>
    /// Any count other than 1, including 0, takes the plural sentence.
    /// </summary>
    public static string RepairedNotice(int count) => count == 1
        ? "Se reparó 1 archivo del juego."
        : $"Se repararon {count} archivos del juego.";

    /// <summary>
    /// The exception message goes between the fixed lead sentence and the closing instruction, with
    /// a space on each side.
    /// </summary>
    public static string VersionLinked(LauncherException e) =>
        "La carpeta del juego es un enlace y el launcher no lo sigue. " +
        e.Message +
        " Borrá esa carpeta y abrí el launcher de nuevo: vuelve a bajar el juego.";

    /// <summary>
    /// Maps a failed launch to text. The sanitise and repair kinds keep their own wording, a linked
    /// game folder gets the long explanation, and any other kind shows the launch-failure prefix
    /// followed by the message.
    /// </summary>
    public static string ForPlayFailure(LauncherException e) => e.Kind switch
    {
        FailureKind.EmptyAfterSanitize => e.Message,
        FailureKind.VersionLinked => VersionLinked(e),
        FailureKind.RepairFailed => RepairFailed,
        _ => LaunchFailed + e.Message,
    };

    /// <summary>
    /// Maps a failed update to text. Unlike ForPlayFailure, kinds without their own arm,
    /// VersionLinked included, show the bare exception message with no prefix.
    /// </summary>
    public static string ForFailure(LauncherException e) => e.Kind switch
    {
        FailureKind.Network => "No hay conexión con el servidor de descargas.",
        FailureKind.BadMarker => "La actualización no tiene una firma válida. No se instaló nada. Avisale a Tomás.",
        FailureKind.Downgrade => "El servidor ofrece una versión vieja. No se instaló nada. Avisale a Tomás.",
        FailureKind.DigestMismatch => "Un archivo bajado no coincide con su huella. Se canceló la actualización. Avisale a Tomás.",
        FailureKind.Forbidden => e.Message,
        FailureKind.EmptyAfterSanitize => e.Message,
        FailureKind.NoVersionPublished => "Todavía no hay una versión publicada.",
        FailureKind.RepairFailed => RepairFailed,
        _ => e.Message,
    };

    public static readonly Color WindowBackground = Color.Parse("#000000");
    /// <summary>
    /// These two colours use the #AARRGGBB form. The dim is black at alpha 0x80, about half
    /// opacity, laid over the background image, and the panel fill at alpha 0xF0 is nearly opaque.
    /// </summary>
    public static readonly Color BackgroundDim = Color.Parse("#80000000");
    public static readonly Color PanelFill = Color.Parse("#F00B0A09");
    // El marco de la escena: negro y filete claro.
    public static readonly Color FrameBlack = Color.Parse("#000000");
    public static readonly Color FrameFilet = Color.Parse("#9A958C");
    // El ornamento de la línea con la cruz.
    public static readonly Color Ornament = Color.Parse("#6F6A62");
    public static readonly Color NewsKicker = Color.Parse("#6A6A72");
    public static readonly Color NewsTitle = Color.Parse("#D9C79C");
    public static readonly Color NewsBody = Color.Parse("#D8D8E0");
    // El fondo de la escena de noticias, negro casi puro.
    public static readonly Color NewsInside = Color.Parse("#050505");
    public static readonly Color Text = Color.Parse("#FFFFFF");
    public static readonly Color TextSoft = Color.Parse("#D8D8E0");
    public static readonly Color TextOff = Color.Parse("#6A6A72");
    public static readonly Color Error = Color.Parse("#FF4040");
    // La sombra dura del texto: un paso en negro a la derecha y abajo.
    public static readonly Color TextShadow = Color.Parse("#000000");
    // El relleno de la barra de progreso.
    public static readonly Color ProgressFill = Color.Parse("#D9C79C");
}
