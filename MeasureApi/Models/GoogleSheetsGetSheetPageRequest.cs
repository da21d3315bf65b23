namespace MeasureApi.Models
{
    /// <summary>
    /// StartCell defaults to A1 and PageSize to 50 rows.
    /// </summary>
    public class GoogleSheetsGetSheetPageRequest
    {
        public string? SpreadsheetId { get; set; }

        public string? SheetName { get; set; }

        public string StartCell { get; set; } = "A1";

        /// <summary>
        /// Defaults to zero, so the first page is presumably zero unless the reader maps it
        /// otherwise; check the handler before changing.
        /// </summary>
        public int PageNumber { get; set; }

        public int PageSize { get; set; } = 50;

        /// <summary>OAuth 2.0 access token (e.g. from «Fazer login»). Obrigatório se a API não tiver chave de servidor.</summary>
        public string? AccessToken { get; set; }

        /// <summary>
        /// When true, cached sheet data is bypassed.
        /// </summary>
        public bool ForceRefresh { get; set; }

        /// <summary>
        /// Optional: Caminho do arquivo .db do perfil (workbooks temporários por workspace).
        /// </summary>
        public string? DbPath { get; set; }
    }

    public class GoogleSheetsGetSheetPageResponse
    {
        public bool Success { get; set; }

        public List<string> Headers { get; set; } = new List<string>();

        public List<List<object>> Rows { get; set; } = new List<List<object>>();

        /// <summary>
        /// Null when the total row count is not known.
        /// </summary>
        public int? TotalRows { get; set; }

        public int? TotalCols { get; set; }

        public bool HasNextPage { get; set; }

        public string? Error { get; set; }
    }
}
