// Data classes of the Google.Apis.Sheets.v4 stand-in (see SheetsService.cs): only the JSON fields
// MeasureApi reads. Google.Apis deserializes responses with Newtonsoft.Json. Nullable-oblivious,
// like the real package, so callers see the same nullability as with it.
#nullable disable
using Google.Apis.Requests;
using Newtonsoft.Json;

namespace Google.Apis.Sheets.v4.Data;

public class ValueRange : IDirectResponseSchema
{
    [JsonProperty("range")] public virtual string Range { get; set; }
    [JsonProperty("majorDimension")] public virtual string MajorDimension { get; set; }
    [JsonProperty("values")] public virtual IList<IList<object>> Values { get; set; }
    public virtual string ETag { get; set; }
}

public class Spreadsheet : IDirectResponseSchema
{
    [JsonProperty("spreadsheetId")] public virtual string SpreadsheetId { get; set; }
    [JsonProperty("sheets")] public virtual IList<Sheet> Sheets { get; set; }
    public virtual string ETag { get; set; }
}

public class Sheet
{
    [JsonProperty("properties")] public virtual SheetProperties Properties { get; set; }
    [JsonProperty("data")] public virtual IList<GridData> Data { get; set; }
}

public class SheetProperties
{
    /// <summary>
    /// SheetId is a plain int here, so a missing sheetId reads as 0, whereas the public class
    /// declares it as int? and gives null.
    /// </summary>
    [JsonProperty("sheetId")] public virtual int SheetId { get; set; }
    [JsonProperty("title")] public virtual string Title { get; set; }
}

public class GridData
{
    [JsonProperty("rowData")] public virtual IList<RowData> RowData { get; set; }
}

public class RowData
{
    [JsonProperty("values")] public virtual IList<CellData> Values { get; set; }
}

public class CellData
{
    [JsonProperty("effectiveFormat")] public virtual CellFormat EffectiveFormat { get; set; }
}

public class CellFormat
{
    [JsonProperty("numberFormat")] public virtual NumberFormat NumberFormat { get; set; }
}

public class NumberFormat
{
    [JsonProperty("type")] public virtual string Type { get; set; }
    [JsonProperty("pattern")] public virtual string Pattern { get; set; }
}
