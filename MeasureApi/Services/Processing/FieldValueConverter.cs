using System;
using MeasureApi.Models;

namespace MeasureApi.Services.Processing
{
    /// <summary>
    /// Métodos estáticos para converter valores baseado em FieldValueType
    /// </summary>
    public static class FieldValueConverter
    {
        /// <summary>
        /// Converte um valor baseado no FieldValueType
        /// </summary>
        public static object? ConvertValue(object? value, FieldValueType? fieldType)
        {
            // A null value or an undeclared type is passed through untouched, so callers can
            // receive the raw cell object as well as a converted one.
            if (value == null || !fieldType.HasValue)
            {
                return value;
            }

            // Any exception from a parser hands back the original value. A parser that returns
            // null (text it cannot read) gives null instead, so an unreadable number becomes null
            // rather than the original text.
            try
            {
                // Choice and list types are flattened to their string form, so a non-string cell
                // such as a number is returned as its text.
                return fieldType.Value switch
                {
                    FieldValueType.Number or FieldValueType.Currency or FieldValueType.Decimal => ParseNumber(value),
                    FieldValueType.Date => ParseDate(value),
                    FieldValueType.Time => ParseTime(value),
                    FieldValueType.Boolean => ParseBoolean(value),
                    FieldValueType.Text or FieldValueType.SingleChoice or FieldValueType.MultipleChoice or FieldValueType.List 
                        => value?.ToString() ?? string.Empty,
                    _ => value
                };
            }
            catch
            {
                // Se houver erro na conversão, retorna o valor original
                return value;
            }
        }

        /// <summary>
        /// Converte para número (double)
        /// Suporta formatos: 1.234,56 | 1,234.56 | 1234.56 | R$ 1.234,56
        /// </summary>
        public static double? ParseNumber(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            // Remove espaços e símbolos de moeda
            var cleaned = value.Replace(" ", "").Replace("R$", "").Replace("$", "");

            // "1,5" is 1.5 and not 15, as in the formulas' VALUE.
            cleaned = NormalizeDecimalMark(cleaned);

            // Tenta parse com cultura invariante (ponto como decimal)
            if (double.TryParse(cleaned, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var result))
            {
                return result;
            }

            // Tenta com cultura pt-BR
            if (double.TryParse(cleaned, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("pt-BR"), out result))
            {
                return result;
            }

            // Both cultures rejected the text, so null is returned here rather than the input
            // string.
            return null;
        }

        /// <summary>
        /// The last of ',' and '.' is the decimal mark and the other a thousands separator, so
        /// "1,5" becomes "1.5" and "1.234,56" becomes "1234.56", ready for an invariant parse.
        /// </summary>
        internal static string NormalizeDecimalMark(string value) =>
            value.LastIndexOf(',') > value.LastIndexOf('.') ? value.Replace(".", "").Replace(",", ".") : value.Replace(",", "");

        /// <summary>
        /// Extrai valor numérico de um objeto (pode ter sido convertido de Source para object)
        /// </summary>
        private static double? ParseNumber(object? value)
        {
            if (value == null)
                return null;

            // Se já é número, retorna diretamente
            if (value is double d)
                return d;
            
            // Boxed numeric types are widened to double here. Any other type, including bool, is
            // parsed from its ToString() text.
            if (value is int || value is long || value is decimal || value is float)
                return Convert.ToDouble(value);

            // Se é string, tenta parsear
            return ParseNumber(value.ToString());
        }

        /// <summary>
        /// Converte para DateTime
        /// Suporta formatos: dd/MM/yyyy | dd/MM/yyyy HH:mm:ss | MM/dd/yyyy | yyyy-MM-dd | yyyy-MM-ddTHH:mm:ss
        /// </summary>
        public static DateTime? ParseDate(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            // Formatos comuns de data
            var formats = new[]
            {
                "dd/MM/yyyy",
                "dd/MM/yyyy HH:mm:ss",
                "MM/dd/yyyy",
                "MM/dd/yyyy HH:mm:ss",
                "yyyy-MM-dd",
                "yyyy-MM-ddTHH:mm:ss",
                "yyyy-MM-ddTHH:mm:ssZ",
                "yyyy-MM-ddTHH:mm:ss.fffZ",
                "yyyy/MM/dd"
            };

            // Tenta parse com cultura pt-BR
            var culture = new System.Globalization.CultureInfo("pt-BR");
            
            // Tenta cada formato específico
            foreach (var format in formats)
            {
                // TryParseExact needs the whole string to match, so surrounding spaces fall
                // through to the generic parses below.
                if (DateTime.TryParseExact(value, format, culture, System.Globalization.DateTimeStyles.None, out var result))
                {
                    return result;
                }
            }

            // Tenta parse genérico com cultura pt-BR
            if (DateTime.TryParse(value, culture, System.Globalization.DateTimeStyles.None, out var parsed))
            {
                return parsed;
            }

            // Tenta com formato ISO (invariant culture)
            if (DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out parsed))
            {
                return parsed;
            }

            return null;
        }

        /// <summary>
        /// Extrai valor DateTime de um objeto (pode ter sido convertido de Source para object)
        /// Também suporta números seriais do Google Sheets/Excel
        /// </summary>
        private static DateTime? ParseDate(object? value)
        {
            if (value == null)
                return null;

            // Se já é DateTime, retorna diretamente
            if (value is DateTime dt)
                return dt;

            // Se é número (serial do Excel/Google Sheets), converte
            if (value is double dblValue)
            {
                // A number that yields no date (null) falls through to the string path further
                // down rather than returning null straight away.
                var date = ConvertSerialDateToDateTime(dblValue);
                if (date.HasValue)
                {
                    return date;
                }
            }
            
            if (value is int intValue)
            {
                var date = ConvertSerialDateToDateTime(intValue);
                if (date.HasValue)
                {
                    return date;
                }
            }
            
            if (value is long longValue)
            {
                var date = ConvertSerialDateToDateTime(longValue);
                if (date.HasValue)
                {
                    return date;
                }
            }
            
            if (value is decimal decValue)
            {
                var date = ConvertSerialDateToDateTime((double)decValue);
                if (date.HasValue)
                {
                    return date;
                }
            }

            // Se é string, pode ser número serial ou data formatada
            var stringValue = value.ToString();
            if (!string.IsNullOrWhiteSpace(stringValue))
            {
                // Tenta como número serial primeiro (Google Sheets pode retornar como string)
                if (double.TryParse(stringValue, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var serialNumber))
                {
                    var date = ConvertSerialDateToDateTime(serialNumber);
                    if (date.HasValue)
                    {
                        return date;
                    }
                }
                
                // Se não for número serial, tenta como data formatada
                return ParseDate(stringValue);
            }

            return null;
        }

        /// <summary>
        /// Converte para TimeSpan
        /// Suporta formatos: HH:mm:ss | HH:mm | H:mm:ss
        /// </summary>
        public static TimeSpan? ParseTime(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            var trimmed = value.Trim();

            // Tenta parse direto (formato TimeSpan: HH:mm:ss)
            if (TimeSpan.TryParse(trimmed, System.Globalization.CultureInfo.InvariantCulture, out var timeSpan))
            {
                return timeSpan;
            }

            // Tenta parse com cultura pt-BR
            if (TimeSpan.TryParse(trimmed, new System.Globalization.CultureInfo("pt-BR"), out timeSpan))
            {
                return timeSpan;
            }

            // Tenta parse de DateTime e extrair apenas o tempo
            if (DateTime.TryParse(trimmed, new System.Globalization.CultureInfo("pt-BR"), System.Globalization.DateTimeStyles.None, out var dateTime))
            {
                return dateTime.TimeOfDay;
            }

            if (DateTime.TryParse(trimmed, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dateTime))
            {
                return dateTime.TimeOfDay;
            }

            return null;
        }

        /// <summary>
        /// Extrai valor TimeSpan de um objeto (pode ter sido convertido de Source para object)
        /// Também suporta números seriais do Google Sheets/Excel (fração do dia)
        /// </summary>
        private static TimeSpan? ParseTime(object? value)
        {
            if (value == null)
                return null;

            // Se já é TimeSpan, retorna diretamente
            if (value is TimeSpan ts)
                return ts;

            // Se é DateTime, extrai apenas o tempo
            if (value is DateTime dt)
                return dt.TimeOfDay;

            // Se é número (serial do Excel/Google Sheets), converte
            if (TryGetNumericValue(value, out var numericValue))
            {
                // Numeric strings count as serial fractions here, so "8" becomes 00:00 (a whole
                // day), not eight hours. Strings like "08:30" do not parse as numbers and go on to
                // ParseTime.
                return ConvertSerialTimeToTimeSpan(numericValue);
            }

            // Se é string, tenta parsear
            return ParseTime(value.ToString());
        }

        /// <summary>
        /// Converte um número serial do Google Sheets/Excel para DateTime
        /// </summary>
        public static DateTime? ConvertSerialDateToDateTime(double serialDate)
        {
            // Datas válidas: entre 20000 (aprox. 1955) e 60000 (aprox. 2064)
            if (serialDate > 20000 && serialDate < 60000)
            {
                try
                {
                    // Conversão padrão do .NET (que assume 1900 na época do Excel)
                    return DateTime.FromOADate(serialDate);
                }
                catch
                {
                    // Se falhar, tenta época alternativa a partir de 01/01/1900
                    try
                    {
                        // The fallback counts from 1 January 1900 with day 1 as that date, so
                        // serial 2 gives 2 January 1900.
                        var baseDate = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                        return baseDate.AddDays(serialDate - 1); // Alguns sistemas subtraem 1
                    }
                    catch
                    {
                        return null;
                    }
                }
            }

            // Se o número está fora do range esperado, tenta validar se pode ser data válida
            try
            {
                // FromOADate throws for values outside its supported range. The catch below turns
                // that into null.
                var date = DateTime.FromOADate(serialDate);
                if (date.Year >= 1900 && date.Year <= 2200)
                {
                    return date;
                }
            }
            catch
            {
                // Se a conversão falhar, retorna null
            }

            return null;
        }

        /// <summary>
        /// Converte um número serial do Google Sheets/Excel para TimeSpan (apenas parte do tempo)
        /// Google Sheets armazena tempo como fração do dia (0 a 1)
        /// </summary>
        public static TimeSpan? ConvertSerialTimeToTimeSpan(double serialTime)
        {
            if (!double.IsFinite(serialTime))
                return null;

            // Extrai apenas a parte fracionária (tempo do dia)
            // Ex: 0.33333333333333331 = 8 horas (8/24 = 0.333)
            var timeFraction = serialTime - Math.Floor(serialTime);

            // Se for negativo (não deveria acontecer, mas por segurança)
            if (timeFraction < 0)
            {
                // Math.Floor keeps the fraction in [0, 1) for finite input, so this step is only a
                // guard. For example, -0.25 gives 0.75, which is 18:00.
                timeFraction += 1;
            }

            // Converte fração do dia (0-1) para segundos e depois para TimeSpan
            var totalSeconds = (int)Math.Round(timeFraction * 24 * 60 * 60);

            // Normaliza para não passar de 24 horas
            if (totalSeconds >= 24 * 60 * 60)
            {
                // This keeps the result strictly below one day, so a value that rounds up to
                // midnight becomes zero.
                totalSeconds -= 24 * 60 * 60;
            }

            return TimeSpan.FromSeconds(totalSeconds);
        }

        /// <summary>
        /// Tenta extrair um valor numérico de qualquer tipo
        /// </summary>
        private static bool TryGetNumericValue(object? value, out double numericValue)
        {
            switch (value)
            {
                case double d:
                    numericValue = d;
                    return true;
                case int i:
                    numericValue = i;
                    return true;
                case long l:
                    numericValue = l;
                    return true;
                case decimal m:
                    numericValue = (double)m;
                    return true;
                case float f:
                    numericValue = f;
                    return true;
                case string s:
                    // NumberStyles.Float does not allow group separators, so "0,5" fails under the
                    // invariant culture and is read as 0.5 under pt-BR.
                    if (double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out numericValue))
                    {
                        return true;
                    }
                    if (double.TryParse(s, System.Globalization.NumberStyles.Float, new System.Globalization.CultureInfo("pt-BR"), out numericValue))
                    {
                        return true;
                    }
                    break;
            }

            // The out value must be assigned on every path. It is zero whenever false is returned.
            numericValue = 0;
            return false;
        }

        /// <summary>
        /// Verifica se um valor parece ser uma data do Google Sheets (número serial)
        /// </summary>
        public static bool LooksLikeGoogleSheetsDate(object? value)
        {
            if (value == null)
                return false;

            // Verifica se é número
            double numValue;
            // Unlike TryGetNumericValue, float is not accepted here and numeric text is read with
            // the invariant culture only.
            if (value is double d)
            {
                numValue = d;
            }
            else if (value is int i)
            {
                numValue = i;
            }
            else if (value is long l)
            {
                numValue = l;
            }
            else if (value is decimal dec)
            {
                numValue = (double)dec;
            }
            else if (value is string s && double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out numValue))
            {
                // OK
            }
            else
            {
                return false;
            }

            // Números de data válidos estão entre 20000 e 60000
            // (aprox. 1955 a 2064)
            return numValue > 20000 && numValue < 60000;
        }

        /// <summary>
        /// Converte para Boolean
        /// Suporta: true/false | 1/0 | sim/não | yes/no | verdadeiro/falso
        /// </summary>
        public static bool? ParseBoolean(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            // ToLower uses the current culture. Accented "não" is matched exactly, so the
            // unaccented "nao" returns null.
            var lower = value.ToLower().Trim();

            // Valores verdadeiros
            if (lower == "true" || lower == "1" || lower == "sim" || lower == "yes" || lower == "verdadeiro")
            {
                return true;
            }

            // Valores falsos
            if (lower == "false" || lower == "0" || lower == "não" || lower == "no" || lower == "falso")
            {
                return false;
            }

            // Unrecognised words give null rather than false, so "maybe" stays unset.
            return null;
        }

        /// <summary>
        /// Extrai valor boolean de um objeto (pode ter sido convertido de Source para object)
        /// </summary>
        private static bool? ParseBoolean(object? value)
        {
            if (value == null)
                return null;

            // Se já é bool, retorna diretamente
            if (value is bool b)
                return b;

            // Se é string, tenta parsear
            return ParseBoolean(value.ToString());
        }
    }
}
