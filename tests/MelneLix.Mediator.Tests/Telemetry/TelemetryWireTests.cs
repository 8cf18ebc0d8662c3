/*
 * Tests the telemetry wire helpers: the batch signature from TelemetrySignature,
 * EventSchemaParser's event name normalisation, payload layout thresholds, invariant parsers and
 * session ids, and conversion between ActivitySpan and ActivitySpanDto. The signature checks show
 * that the Signature field is left out of what is signed and keeps its value afterwards, while a
 * change to any other field, even a nested payload value, changes the result.
 */
using MelneLix.Mediator.Profiling.Telemetry;

namespace MelneLix.Mediator.Tests.Telemetry;

public class TelemetryWireTests
{
    /// <summary>
    /// Returns a fresh batch on each call, so changes made in one check don't leak into another.
    /// </summary>
    private static TelemetryBatchDto Batch() => new()
    {
        Token = "t0k3n",
        DataEpoch = 7,
        Events = new[] { new TelemetryEventRecordDto { EventId = 2, EventName = "HandlerStop", PayloadNames = new[] { "elapsedMs" }, PayloadValues = new[] { "1.0" } } },
        DroppedCount = 1,
    };

    [Fact]
    public void Signature_ignores_the_signature_field_and_restores_it()
    {
        var batch = Batch();
        // Signed while Signature is still unset; storing this value and signing again must give
        // the same result.
        var unsigned = TelemetrySignature.ComputeBase64(batch, batch.Token);

        batch.Signature = unsigned;
        Assert.Equal(unsigned, TelemetrySignature.ComputeBase64(batch, batch.Token));
        // Computing the signature leaves the stored Signature as it was.
        Assert.Equal(unsigned, batch.Signature);

        // Changing a top-level field changes the signature.
        batch.DroppedCount = 2;
        Assert.NotEqual(unsigned, TelemetrySignature.ComputeBase64(batch, batch.Token));
        var other = Batch();
        // A nested payload value is covered too: changing it changes the signature.
        other.Events[0].PayloadValues[0] = "1.1";
        Assert.NotEqual(unsigned, TelemetrySignature.ComputeBase64(other, other.Token));
    }

    [Fact]
    public void Signature_refuses_an_empty_token()
    {
        // An empty token is rejected with ArgumentException instead of producing a signature.
        Assert.Throws<ArgumentException>(() => TelemetrySignature.ComputeBase64(Batch(), ""));
    }

    [Fact]
    public void NormalizeEventName_by_known_id_and_by_raw_name()
    {
        // A known id (10) decides the name whatever the raw name is; an unknown id keeps the raw
        // name minus a "/Start" suffix; null gives "".
        Assert.Equal("StreamProgress", EventSchemaParser.NormalizeEventName("whatever", 10));
        Assert.Equal("Foo", EventSchemaParser.NormalizeEventName("Foo/Start", 99));
        Assert.Equal("Plain", EventSchemaParser.NormalizeEventName("Plain", 0));
        Assert.Equal("", EventSchemaParser.NormalizeEventName(null!, 0));
    }

    [Theory]
    [InlineData(1, 3)]
    [InlineData(2, 5)]
    [InlineData(3, 4)]
    [InlineData(4, 5)]
    [InlineData(5, 5)]
    [InlineData(6, 4)]
    [InlineData(7, 13)]
    [InlineData(8, 3)]
    [InlineData(9, 13)]
    [InlineData(10, 10)]
    [InlineData(11, 3)]
    [InlineData(12, 6)]
    [InlineData(13, 6)]
    public void IsV2PayloadCount_switches_at_each_threshold(int eventId, int threshold)
    {
        // For each id, one value fewer than the threshold means the older layout and the threshold
        // itself means the current one.
        Assert.False(EventSchemaParser.IsV2PayloadCount(eventId, threshold - 1));
        Assert.True(EventSchemaParser.IsV2PayloadCount(eventId, threshold));
    }

    [Fact]
    public void Parsers_read_invariant_text_and_give_null_for_bad_text()
    {
        Assert.Equal(1.5, EventSchemaParser.ParseDouble("1.5"));
        // A comma decimal is rejected, so parsing does not follow the current culture; empty text
        // gives null.
        Assert.Null(EventSchemaParser.ParseDouble("1,5"));
        Assert.Null(EventSchemaParser.ParseDouble(""));
        Assert.Equal(-12, EventSchemaParser.ParseInt("-12"));
        // A value beyond int's range gives null rather than overflowing.
        Assert.Null(EventSchemaParser.ParseInt("3000000000"));
        Assert.True(EventSchemaParser.ParseBool("TRUE"));
        // Boolean text is case-insensitive, but a digit is not a boolean.
        Assert.Null(EventSchemaParser.ParseBool("1"));
        // An unknown id is never the current layout, however many values it has.
        Assert.False(EventSchemaParser.IsV2PayloadCount(99, 100));
    }

    [Fact]
    public void BuildSessionId_with_and_without_a_start_time()
    {
        // The +1 hour offset is removed before formatting, so local time 10:30:05 appears as
        // 093005 in the id.
        Assert.Equal("pid-42-20261213093005",
            EventSchemaParser.BuildSessionId(42, new DateTimeOffset(2026, 12, 13, 10, 30, 5, TimeSpan.FromHours(1))));
        // With no start time, the id ends in "unknown".
        Assert.Equal("pid-42-unknown", EventSchemaParser.BuildSessionId(42, null));
    }

    [Fact]
    public void ActivitySpanDto_copies_tags_and_maps_null_tags_to_empty()
    {
        var tags = new Dictionary<string, string> { ["mediator.request.type"] = "GetUser" };
        var span = new ActivitySpan("s", "p", "t", tags, 1, 2, true, "Boom", "internal");

        var dto = ActivitySpanDto.FromActivitySpan(span);
        // Changing the source dictionary after conversion leaves the DTO's tags alone, so the DTO
        // holds its own copy.
        tags["later"] = "x";
        Assert.Equal(new Dictionary<string, string> { ["mediator.request.type"] = "GetUser" }, dto.Tags);
        // Converting back gives an equal span once Tags is swapped for the DTO's dictionary,
        // because record equality compares dictionaries by reference.
        Assert.Equal(span with { Tags = dto.Tags }, dto.ToActivitySpan());

        // Null tags become an empty dictionary, never null.
        Assert.Empty(ActivitySpanDto.FromActivitySpan(span with { Tags = null }).Tags);
    }
}
