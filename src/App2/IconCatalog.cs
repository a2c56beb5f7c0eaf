/*
 * Builds WPF icon elements from a string key. The key is first matched against design names stored
 * in an embedded JSON catalog. A matched design's path fragments are joined into one path string
 * and drawn at size 24 with the catalog's stroke thickness. Otherwise a second table supplies
 * inline path data, drawn at size 16 with thickness 1.3. Both routes end in CreateSvgIcon, which
 * wraps a stroked Path in a fixed 20×20 Viewbox, and the JSON is parsed once, on first use of the
 * class, and then kept.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using App.Resources;
using Path = System.Windows.Shapes.Path;

namespace App2;

/// <summary>
/// Этот класс действует как единое хранилище иконок для всей программы.
/// </summary>
static class IconCatalog
{
    /// <summary>
    /// Описания иконок, разобранные из внедренного JSON-ресурса.
    /// </summary>
    static readonly JsonDocument svgDesigns = IconDesigns();

    /// <summary>
    /// Runs once from the static field initializer, so a missing resource makes the type
    /// initializer fail and every later call into the class throws TypeInitializationException.
    /// </summary>
    static JsonDocument IconDesigns()
    {
        using var stream = typeof(IconCatalog).Assembly.GetManifestResourceStream(StringTable.StringResource143())
            ?? throw new System.InvalidOperationException(StringTable.StringResource144());

        // The using declaration disposes the stream when this method returns, so the document is
        // fully read here and does not depend on the stream afterwards.
        return JsonDocument.Parse(stream);
    }

    /// <summary>
    /// Создает иконку по ее имени.
    /// </summary>
    /// <param name="key">название иконки</param>
    /// <returns>
    /// UIElement с иконкой, который может быть добавлен в пользовательский интерфейс,
    /// или null, если для этого имени иконки нет.
    /// </returns>
    public static UIElement? GetIcon(string key)
    {
        // Several keys can share one design name. A null result means the key is not a catalog
        // icon and falls through to the inline table below.
        var design = key switch
        {
            _ when key == StringTable.StringResource95() || key == StringTable.StringResource145() || key == StringTable.StringResource117() => StringTable.StringResource148(),
            _ when key == StringTable.StringResource131() => StringTable.StringResource149(),
            _ when key == StringTable.StringResource132() => StringTable.StringResource150(),
            _ when key == StringTable.StringResource133() => StringTable.StringResource151(),
            _ when key == StringTable.StringResource92() => StringTable.StringResource152(),
            _ when key == StringTable.StringResource94() || key == StringTable.StringResource134() => StringTable.StringResource153(),
            _ when key == StringTable.StringResource146() || key == StringTable.StringResource135() => StringTable.StringResource154(),
            _ when key == StringTable.StringResource93() => StringTable.StringResource155(),
            _ when key == StringTable.StringResource147() => StringTable.StringResource156(),
            _ when key == StringTable.StringResource138() => StringTable.StringResource157(),
            _ when key == StringTable.StringResource139() => StringTable.StringResource158(),
            _ => null,
        };

        if (design is not null)
        {
            var catalog = svgDesigns.RootElement;
            // Both GetProperty calls throw KeyNotFoundException if the section or the design name
            // is absent, so every design name produced by the switch above must exist in the JSON.
            var svgDesign = catalog.GetProperty(StringTable.StringResource159()).GetProperty(design);

            // Each design is stored as an array of string fragments, concatenated with one
            // separator into a single path string for Geometry.Parse.
            var pathData = string.Join(StringTable.StringResource57(), svgDesign.EnumerateArray().Select(x => x.GetString()));
            double size = 24;
            // One thickness is shared by all catalog icons and is read from a root property on
            // every call.
            double strokeThickness = catalog.GetProperty(StringTable.StringResource160()).GetDouble();
            return CreateSvgIcon(pathData, size, strokeThickness);
        }

        // A key matched by neither table gets the default entry here, and catalog matches take
        // priority over this table.
        var icon = key switch
        {
            _ when key == StringTable.StringResource161() || key == StringTable.StringResource114() || key == StringTable.StringResource115()
                || key == StringTable.StringResource118() || key == StringTable.StringResource116() => StringTable.StringResource162(),
            _ when key == StringTable.StringResource96() => StringTable.StringResource163(),
            _ when key == StringTable.StringResource90() => StringTable.StringResource164(),
            _ when key == StringTable.StringResource91() => StringTable.StringResource165(),
            _ => StringTable.StringResource4(),
        };
        // An empty path string yields null, the result documented for a key with no icon.
        if (icon.Length == 0) return null;

        // Inline icons use a smaller path box than catalog icons (16 against 24), and the Viewbox
        // scales both to the same outer size.
        return CreateSvgIcon(icon, 16, 1.3);
    }

    /// <summary>
    /// The Path's Width and Height set the box the path data is laid out in, and the Viewbox scales
    /// that box uniformly to 20×20. For example, a 24-unit path shrinks by 20/24 and a 16-unit path
    /// grows by 20/16, with the stroke scaled along with it. This needs a running Application whose
    /// resources hold the stroke brush, and Geometry.Parse throws on malformed path data.
    /// </summary>
    static UIElement CreateSvgIcon(string pathData, double outerSize, double strokeThickness)
    {
        // Обертка, контролирует внешний размер иконки.


        var viewbox = new Viewbox
        {
            Width = 20.0,
            Height = 20.0
        };

        // Контур, данные -- это SVG-строка, такая как «M16 6L8.18 15.64L3 11».

        var path = new Path
        {
            Width = outerSize,
            Height = outerSize,

            Data = Geometry.Parse(pathData),

            Stroke = (Brush)Application.Current.Resources[StringTable.StringResource166()],
            StrokeThickness = strokeThickness,

            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
        };

        viewbox.Child = path;

        return viewbox;
    }
}
