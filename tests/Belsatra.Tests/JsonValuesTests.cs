/*
 * Checks the JsonElement helpers against one parsed object: Text, Flag, Number, Field and Items
 * each fall back to their kind's empty value (empty string, false, 0, Undefined, no items) when
 * the key is missing, the value has another kind, or the element is default.
 */
using System.Text.Json;
using Belsatra;
using Xunit;

namespace Belsatra.Tests;

public class JsonValuesTests
{
    static readonly JsonElement Value = JsonDocument.Parse("""{"text":"a","flag":true,"number":7,"fraction":1.5,"list":[1,2]}""").RootElement;

    [Fact]
    public void MissingKeyOrWrongKindYieldsTheEmptyValue()
    {
        Assert.Equal("a", Value.Text("text"));
        Assert.Equal("", Value.Text("missing"));
        Assert.Equal("", Value.Text("number"));
        Assert.Equal("", default(JsonElement).Text("text"));

        Assert.True(Value.Flag("flag"));
        Assert.False(Value.Flag("missing"));
        Assert.False(Value.Flag("text"));

        Assert.Equal(7, Value.Number("number"));
        Assert.Equal(0, Value.Number("missing"));
        Assert.Equal(0, Value.Number("text"));
        // A fraction also gives 0, so Number takes whole values only.
        Assert.Equal(0, Value.Number("fraction"));

        Assert.Equal(JsonValueKind.Array, Value.Field("list").ValueKind);
        Assert.Equal(JsonValueKind.Undefined, Value.Field("missing").ValueKind);
        // Field on an array gives Undefined rather than throwing.
        Assert.Equal(JsonValueKind.Undefined, Value.Field("list").Field("text").ValueKind);

        Assert.Equal(2, Value.Field("list").Items().Count());
        Assert.Empty(Value.Items());
        Assert.Empty(default(JsonElement).Items());
    }
}
