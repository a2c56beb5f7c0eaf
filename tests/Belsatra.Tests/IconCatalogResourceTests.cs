using System.Text.Json;
using Xunit;
using static App.Resources.StringTable;

namespace Belsatra.Tests;

public class IconCatalogResourceTests
{
    [Fact]
    public void EveryMappedDesignIsInTheCatalogWithANumericStroke()
    {
        // The client embeds the same file under the same name; IconCatalog throws at the first
        // menu if a design or the stroke is missing.
        using var stream = typeof(IconCatalogResourceTests).Assembly.GetManifestResourceStream(StringResource143());
        Assert.NotNull(stream);
        using var catalog = JsonDocument.Parse(stream);
        var designs = catalog.RootElement.GetProperty(StringResource159());
        foreach (string name in new[] { StringResource148(), StringResource149(), StringResource150(), StringResource151(),
            StringResource152(), StringResource153(), StringResource154(), StringResource155(), StringResource156(),
            StringResource157(), StringResource158() })
        {
            Assert.True(designs.TryGetProperty(name, out var fragments), name);
            Assert.NotEmpty(fragments.EnumerateArray().Select(fragment => fragment.GetString()));
        }
        Assert.Equal(JsonValueKind.Number, catalog.RootElement.GetProperty(StringResource160()).ValueKind);
    }
}
