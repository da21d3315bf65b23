using System.Collections.Generic;

namespace MeasureApi.Services.Processing
{
    /// <summary>
    /// Representa o resultado de processamento de uma medida
    /// </summary>
    public class MeasureResult
    {
        /// <summary>
        /// ID do campo
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Nome/Display do campo
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Valor processado da medida
        /// </summary>
        public object? Value { get; set; }

        /// <summary>
        /// Lista de avisos ou erros ocorridos durante o processamento
        /// </summary>
        public List<string> Warnings { get; set; } = new List<string>();
    }
}
