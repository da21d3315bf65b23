namespace MeasureApi.Models
{
    /// <summary>
    /// Result of one cube processing run; Success and Error carry the outcome, and the list members
    /// stay null when a step produced nothing.
    /// </summary>
    public class CubeProcessResponse
    {
        public int? CubeId { get; set; }
        public List<Dictionary<string, object>>? CubeRawData { get; set; }
        public List<MeasureDataDto>? CubeMeasureData { get; set; }

        public List<ProcessingWarningDto>? CubeMeasureWarnings { get; set; }
        public List<FormulaErrorDto>? FormulaErrors { get; set; }
        public List<ColumnDefinitionDto>? ColumnDefinitions { get; set; }

        /// <summary>
        /// Linhas retornadas/processadas no momento (quando truncado, &lt;= CubeRawDataComplete.MaxRows).
        /// </summary>

        public int? CubeRawDataRowCount { get; set; }

        /// <summary>Pré-visualização ou snapshot incompleto; ver CubeRawDataFromPublishedSnapshot.</summary>
        public bool CubeRawDataTruncated { get; set; }

        /// <summary>Dataset de medição: varreduras parciais ou snapshot filtrado conforme regras de exibição publicada.</summary>
        public bool CubeRawDataFiltered { get; set; }

        /// <summary>True se linhas brutas vieram dos parquets gerados ao salvar visão (etapa 1 ignorada).</summary>
        public bool CubeRawDataFromPublishedSnapshot { get; set; }
        /// <summary>
        /// Checked by callers before reading the data lists; Error holds the message when it is
        /// false.
        /// </summary>
        public bool Success { get; set; }

        public string? Error { get; set; }
        // Tempo em milissegundos

        public double? TimeToGetData { get; set; }
        /// <summary>
        /// These three timings are milliseconds, like TimeToGetData above.
        /// </summary>
        public double? TimeToGetMeasureData { get; set; }
        public double? TimeToProcessData { get; set; }
    }
}
