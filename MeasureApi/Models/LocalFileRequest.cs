/*
 * Request and response shapes for listing the sheets of a local file and reading one sheet a page
 * at a time. Unlike the other models here they carry no JSON name attributes, so property names
 * follow each serializer's defaults.
 */
using Newtonsoft.Json;
using KeyValueList = System.Collections.Generic.List<MeasureApi.Models.KeyValueDto>;
using System.Text.Json.Serialization;

namespace MeasureApi.Models;

public class LocalFileListSheetsRequest
{
    public string? FilePath { get; set; }

    public string? FileType { get; set; }

    public string? ServerUploadId { get; set; }

    // Chave do blob (nunca junto com FilePath/ServerUploadId).
    public string? BlobName { get; set; }

    public string? AuthToken { get; set; }
}

public class LocalFileListSheetsResponse
{
    public bool Success { get; set; }

    public string? Error { get; set; }

    public List<SheetInfo> Sheets { get; set; } = new();
}

public class SheetInfo
{
    public string SheetId { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;
}

public class LocalFileGetSheetPageRequest
{
    public string? FilePath { get; set; }

    public string? FileType { get; set; }

    public string? ServerUploadId { get; set; }

    // Chave do blob (nunca junto com FilePath/ServerUploadId).
    public string? BlobName { get; set; }

    public string? AuthToken { get; set; }

    /// <summary>
    /// A plain int, so a body without it reads as 0.
    /// </summary>
    public int SheetIndex { get; set; }

    /// <summary>
    /// Page 0 is the first page. With the default PageSize of 50, page 2 covers rows 101 to 150.
    /// </summary>
    public int PageNumber { get; set; } // 0-based

    public int PageSize { get; set; } = 50;
}

public class LocalFileGetSheetPageResponse
{
    public bool Success { get; set; }

    public string? Error { get; set; }

    public List<string> Headers { get; set; } = new();

    /// <summary>
    /// Each row is a list of nullable objects, so cells keep their own types and may be null.
    /// </summary>
    public List<List<object?>> Rows { get; set; } = new();

    /// <summary>
    /// RawHeaders, TotalRows and TotalCols stay null when a response does not set them, while
    /// Headers and Rows start empty.
    /// </summary>
    public List<string>? RawHeaders { get; set; }

    public int? TotalRows { get; set; }

    public int? TotalCols { get; set; }
}
