using System;

namespace MeasureApi.Services.Processing
{
    /// <summary>
    /// Representa um filtro de data normalizado para consultas SQL.
    /// Point = data exata; Range = intervalo fechado [start, end].
    /// </summary>
    public sealed record DateFilterResolution(
        DateFilterResolutionKind Kind,
        DateOnly Start,
        DateOnly End)
    {
        /// <summary>
        /// Data exata para filtros do tipo <see cref="DateFilterResolutionKind.Point"/>.
        /// </summary>
        public DateOnly Point => Start;

        public static DateFilterResolution FromPoint(DateOnly value)
        {
            // A point is stored as a range with equal start and end, so code reading Start and End
            // handles both kinds the same way.
            return new DateFilterResolution(DateFilterResolutionKind.Point, value, value);
        }

        public static DateFilterResolution FromRange(DateOnly start, DateOnly end)
        {
            // Start and end are not ordered or validated here.
            return new DateFilterResolution(DateFilterResolutionKind.Range, start, end);
        }
    }
}
