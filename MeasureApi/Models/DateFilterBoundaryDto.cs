/*
 * Two JSON shapes for client-sent date filters: one boundary of a range, and a full filter value
 * that is either a single date or a range made of two boundaries. Each property carries the same
 * camelCase name for both Newtonsoft.Json and System.Text.Json, so the wire format matches
 * whichever serializer binds the body. Every field except Kind is nullable, so a value of one kind
 * can leave out the fields that belong to the other kinds.
 */
using Newtonsoft.Json;

using SystemTextJsonSer = System.Text.Json.Serialization;

namespace MeasureApi.Models
{
    /// <summary>
    /// One boundary of a resolved date range, sent by the client. Mirrors
    /// measurefrontend/src/cubes/dates.ts DateFilterBoundary.
    /// </summary>
    public sealed class DateFilterBoundaryDto
    {
        /// <summary>
        /// Kind has no converter attribute here, so the serializer settings in use decide whether
        /// it is read from a name or a number.
        /// </summary>
        [JsonProperty("kind")]
        [SystemTextJsonSer.JsonPropertyName("kind")]
        public EDateFilterBoundaryKind Kind { get; set; }

        [JsonProperty("exactDate")]
        [SystemTextJsonSer.JsonPropertyName("exactDate")]
        public DateTime? ExactDate { get; set; }

        [JsonProperty("relativeOffset")]
        [SystemTextJsonSer.JsonPropertyName("relativeOffset")]
        public int? RelativeOffset { get; set; }

        [JsonProperty("relativeUnit")]
        [SystemTextJsonSer.JsonPropertyName("relativeUnit")]
        public ERelativeDateUnit? RelativeUnit { get; set; }
    }

    /// <summary>
    /// A complete date-filter value, sent by the client. Mirrors
    /// measurefrontend/src/cubes/dates.ts DateFilterValue.
    /// </summary>
    public sealed class DateFilterValueDto
    {
        /// <summary>exact, relative (single date), period (preset) or range (custom range).</summary>
        [JsonProperty("kind")]
        [SystemTextJsonSer.JsonPropertyName("kind")]
        public EDateFilterValueKind Kind { get; set; }

        [JsonProperty("exactDate")]
        [SystemTextJsonSer.JsonPropertyName("exactDate")]
        public DateTime? ExactDate { get; set; }

        [JsonProperty("relativeOffset")]
        [SystemTextJsonSer.JsonPropertyName("relativeOffset")]
        public int? RelativeOffset { get; set; }

        [JsonProperty("relativeUnit")]
        [SystemTextJsonSer.JsonPropertyName("relativeUnit")]
        public ERelativeDateUnit? RelativeUnit { get; set; }

        [JsonProperty("periodPreset")]
        [SystemTextJsonSer.JsonPropertyName("periodPreset")]
        public EDatePeriodPreset? PeriodPreset { get; set; }

        /// <summary>
        /// RangeStart and RangeEnd reuse the boundary type, so each end of a custom range can be
        /// exact or relative on its own.
        /// </summary>
        [JsonProperty("rangeStart")]
        [SystemTextJsonSer.JsonPropertyName("rangeStart")]
        public DateFilterBoundaryDto? RangeStart { get; set; }

        [JsonProperty("rangeEnd")]
        [SystemTextJsonSer.JsonPropertyName("rangeEnd")]
        public DateFilterBoundaryDto? RangeEnd { get; set; }
    }
}
