using System.Collections.Concurrent;
using System.Globalization;
using MeasureApi.Models;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace MeasureApi.Services.Processing;

/// <summary>
/// Uma classe que lida com a normalização de nomes de campos.
/// </summary>
public static class FieldNormalizer
{
    /// <summary>
    /// Converte dados de formato de colunas para dicionários keyed por nome de campo.
    /// </summary>
    /// <param name="fields"></param>
    /// <param name="rows">Lista de linhas, cada linha é uma lista de valores correspondentes aos campos</param>
    /// <returns>Lista de dicionários no formato [{campo: valor}]</returns>
    public static List<Dictionary<string, object>> ConvertRowsToDictionaries(
        List<string> fields,
        List<List<object?>> rows)
    {
        if (rows == null || rows.Count == 0)
        {
            // An empty or null row list returns before the fields are read, so fields may be null
            // only in that case.
            return new List<Dictionary<string, object>>(0);
        }

        // Normalizar headers uma única vez (O(n) em vez de O(n*m))
        var normalizedHeaders = new string[fields.Count];
        for (int i = 0; i < fields.Count; i++)
        {
            normalizedHeaders[i] = NormalizeHeaderName(fields[i], i);
        }

        // Tratar headers duplicados apenas uma vez
        var originalHeaders = normalizedHeaders.ToArray();
        for (int i = 0; i < normalizedHeaders.Length; i++)
        {
            string header = originalHeaders[i];
            // Counts each header against the original names, so every copy of a duplicate gets its
            // index suffix, the first one included: "a", "a" becomes "a_0", "a_1". A suffixed name
            // already in use is suffixed again: "a_1", "a", "a" becomes "a_1", "a_1_1", "a_2".
            // This pass is quadratic in the number of headers.
            if (originalHeaders.Count(h => h == header) > 1)
            {
                var name = $"{header}_{i}";
                while (normalizedHeaders.Contains(name)) name += $"_{i}";
                normalizedHeaders[i] = name;
            }
        }

        int headersCount = normalizedHeaders.Length;
        var result = new List<Dictionary<string, object>>(rows.Count);
        var rowsSpan = CollectionsMarshal.AsSpan(rows);
        
        foreach (var row in rowsSpan)
        {
            int valueCount = row.Count;
            // Rows shorter than the header list get only their leading keys. Extra values past the
            // last header are dropped.
            int length = valueCount < headersCount ? valueCount : headersCount;
            
            // Usar capacity para alocar corretamente desde o início
            var rowDict = new Dictionary<string, object>(length);
            
            // Iterar diretamente sem usar Min (que tem overhead)
            var valuesSpan = CollectionsMarshal.AsSpan(row);
            for (int i = 0; i < length; i++)
            {
                // Always add the key, even if value is null, to match Python behavior
                // This ensures null values are preserved in the result dictionary
                rowDict.Add(normalizedHeaders[i], valuesSpan[i]!);
            }
            result.Add(rowDict);
        }

        return result;
    }

    /// <summary>
    /// Normaliza um nome de campo: trim primeiro, depois lowercase,
    /// substituir espaços por underline e remover caracteres especiais.
    /// </summary>
    /// <param name="headerName">Nome do campo a ser normalizado</param>
    /// <param name="fieldIndex">Índice do campo (usado quando não há nome)</param>
    /// <returns>Nome de campo normalizado</returns>
    public static string NormalizeHeaderName(string? headerName, int fieldIndex)
    {
        if (string.IsNullOrEmpty(headerName))
        {
            // The index is part of the placeholder name, so two unnamed columns at different
            // positions never share a key.
            return $"field_no_name_{fieldIndex}";
        }
        
        // NormalizeFieldName handles all the normalization including lowercase, trim, etc.
        return NormalizeFieldName(headerName);
    }

    // Hash de caracteres inválidos/especiais para remover
    private static readonly HashSet<char> SpecialCharsToRemove = new HashSet<char>
    {
        '%', '*', '+', '-', '/', ':', ';', '<', '>', '=', '?', '@', '#', '$', '&',
        '~', '`', '^', '{', '}', '[', ']', '(', ')', '\'', '"',
        '.', ',', 'º', 'ª'
    };
    
    /// <summary>
    /// Normaliza um nome de campo: trim primeiro, depois lowercase,
    /// substituir espaços por underline, remover acentos e remover caracteres especiais.
    /// Substitui por underline a barra vertical (|), que é usada como separador no Node.js.
    /// 
    /// This method replicates the exact logic of Python's normalize_field_name function.
    /// </summary>
    /// <param name="fieldName">Nome do campo original</param>
    /// <returns>Nome de campo normalizado</returns>
    public static string NormalizeFieldName(string fieldName)
    {
        if (string.IsNullOrWhiteSpace(fieldName))
        {
            return string.Empty;
        }
        
        // 1. Trim first (remove all leading and trailing whitespace), THEN lowercase (matching Python: .str.strip().str.lower())
        string normalized = fieldName.Trim();
        // Whitespace is collapsed to underscores before special characters are stripped. So "a -
        // b" gives "a_b" and not "a__b".
        normalized = Regex.Replace(normalized, @"\s+", "_");
        normalized = normalized.ToLowerInvariant();
        
        // 2. Remove accents (matching Python: remove_diacritics)
        normalized = RemoveDiacritics(normalized);
        
        // 3. Replace pipe character (|) with underscore (matching Python: .str.replace('|', '_', regex=False))
        // Node.js uses | as a node separator in paths, which gets converted to dots
        normalized = normalized.Replace('|', '_');
        
        // 4. Remove leading underscores and hyphens (matching Python: re.sub(r'^[_-]+', '', normalized))
        // But NOT leading % or > (those are converted to text below)
        normalized = Regex.Replace(normalized, @"^[_-]+", "");
        
        // 5. Handle percentage sign as leading character (matching Python: re.sub(r'^%+', 'percent', normalized, flags=re.IGNORECASE))
        normalized = Regex.Replace(normalized, @"^%+", "percent");
        
        // 6. Handle arrow as leading character (matching Python: re.sub(r'^>+', 'arrow', normalized, flags=re.IGNORECASE))
        normalized = Regex.Replace(normalized, @"^>+", "arrow");
        
        // 7. Remove special characters (matching Python: SPECIAL_CHARS_TO_REMOVE = r'[%*+\-/:;<> =?@#$&~`^{}\[\]()\'"\.,ºª]')
        var sb = new StringBuilder();
        // Spaces are not in the removal set, but none remain at this point because whitespace
        // became underscores earlier.
        foreach (char c in normalized)
        {
            if (!SpecialCharsToRemove.Contains(c))
            {
                sb.Append(c);
            }
        }
        normalized = sb.ToString();
        
        // 8. Replace multiple underscores with a single one (matching Python: re.sub(r'_+', '_', normalized))
        normalized = Regex.Replace(normalized, @"_+", "_");
        
        // 9. Remove leading/trailing underscores (matching Python: .strip('_'))
        normalized = normalized.Trim('_');
        
        return normalized;
    }
    
    /// <summary>
    /// Remove diacríticos (acentos) de uma string.
    /// Normalize to NFD (decomposed form) and remove combining marks.
    /// </summary>
    /// <param name="text">Texto a processar</param>
    /// <returns>Texto sem diacríticos</returns>
    private static string RemoveDiacritics(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }
        
        // Normalize to NFD (decomposed form) to separate base characters from combining marks
        string normalized = text.Normalize(NormalizationForm.FormD);
        
        // Remove all combining diacritical marks (Unicode category Mn)
        var sb = new StringBuilder();
        // After FormD decomposition an accented letter is a base char plus an Mn mark. Dropping
        // the mark gives "ação" -> "acao". Characters with no decomposition, such as "º" and "ª",
        // survive this and are removed by the special-character set.
        foreach (char c in normalized)
        {
            UnicodeCategory category = CharUnicodeInfo.GetUnicodeCategory(c);
            // Skip NonSpacingMark (combining diacritical marks)
            if (category != UnicodeCategory.NonSpacingMark)
            {
                sb.Append(c);
            }
        }
        
        // Normalize back to NFC (composed form)
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }
    
    // Hash de caracteres inválidos que NÃO incluem pontos (para preservar caminhos com pontos)
    private static readonly HashSet<char> SpecialCharsToRemovePreserveDots = new HashSet<char>
    {
        '%', '*', '+', '-', '/', ':', ';', '<', '>', '=', '?', '@', '#', '$', '&',
        '~', '`', '^', '{', '}', '[', ']', '(', ')', '\'', '"',
        ',', 'º', 'ª'
    };
    
    /// <summary>
    /// Normaliza um nome de campo preservando pontos (usado para mapas de campos de dados de entrada).
    /// Substitui por underline a barra vertical (|), que é usada como separador no Node.js.
    /// 
    /// Este método é usado quando precisamos preservar a estrutura de caminhos com pontos.
    /// </summary>
    /// <param name="fieldName">Nome do campo original</param>
    /// <returns>Nome de campo normalizado</returns>
    public static string NormalizeFieldNamePreserveDots(string fieldName)
    {
        if (string.IsNullOrWhiteSpace(fieldName))
        {
            return string.Empty;
        }
        
        // 1. Trim first (remove all leading and trailing whitespace), THEN lowercase (matching Python: .str.strip().str.lower())
        string normalized = fieldName.Trim();
        normalized = Regex.Replace(normalized, @"\s+", "_");
        normalized = normalized.ToLowerInvariant();
        
        // 2. Remove accents (matching Python: remove_diacritics)
        normalized = RemoveDiacritics(normalized);
        
        // 3. Replace pipe character (|) with underscore (matching Python: .str.replace('|', '_', regex=False))
        // Node.js uses | as a node separator in paths, which gets converted to dots
        normalized = normalized.Replace('|', '_');
        
        // 4. Remove leading underscores and hyphens (matching Python: re.sub(r'^[_-]+', '', normalized))
        normalized = Regex.Replace(normalized, @"^[_-]+", "");
        
        // 5. Remove special characters but preserve dots (matching Python: SPECIAL_CHARS_TO_REMOVE_PRESERVE_DOTS = r'[%*+\-/:;<>=?@#$&~`^{}\[\]()\'",ºª]')
        // NOTE: We do NOT replace leading ^%+ with 'percent' here, as per Python implementation
        var sb = new StringBuilder();
        foreach (char c in normalized)
        {
            if (!SpecialCharsToRemovePreserveDots.Contains(c))
            {
                sb.Append(c);
            }
        }
        normalized = sb.ToString();
        
        // 6. Replace multiple underscores with a single one (matching Python: re.sub(r'_+', '_', normalized))
        normalized = Regex.Replace(normalized, @"_+", "_");
        
        // 7. Remove leading/trailing underscores (matching Python: .strip('_'))
        normalized = normalized.Trim('_');
        
        return normalized;
    }

    /// <summary>
    /// Normaliza uma lista de nomes de campos.
    /// </summary>
    /// <param name="fieldNames">Lista de nomes de campos</param>
    /// <returns>Lista de nomes normalizados</returns>
    public static List<string> NormalizeFieldNames(IEnumerable<string> fieldNames)
    {
        // Null entries are not filtered, and any blank name maps to an empty string, so several
        // blank names give duplicate results.
        return fieldNames.Select(NormalizeFieldName).ToList();
    }

    /// <summary>
    /// Normaliza as chaves de um dicionário.
    /// </summary>
    /// <typeparam name="T">Tipo do valor</typeparam>
    /// <param name="dictionary">Dicionário original</param>
    /// <returns>Dicionário com chaves normalizadas</returns>
    public static Dictionary<string, T> NormalizeDictionary<T>(Dictionary<string, T> dictionary)
    {
        // ToDictionary throws if two keys normalize to the same name, for example "Nome" and "nome
        // ".
        return dictionary.ToDictionary(
            kvp => NormalizeFieldName(kvp.Key),
            kvp => kvp.Value
        );
    }

    /// <summary>
    /// Normaliza um nome de campo preservando caminhos com '>' e '.'.
    /// Divide pelo separador, normaliza cada parte e junta com '.'.
    /// Usado para fieldName do fieldConfig que pode ser um caminho completo (ex: "observacoes > descricao").
    /// </summary>
    /// <param name="fieldName">Nome do campo original, possivelmente um caminho</param>
    /// <returns>Nome de campo normalizado preservando caminhos</returns>
    public static string NormalizeConfigFieldPath(string fieldName)
    {
        if (string.IsNullOrWhiteSpace(fieldName))
        {
            return string.Empty;
        }

        var trimmed = fieldName.Trim();

        // Se contém '>', é um caminho - dividir, normalizar cada parte e juntar com '.'
        if (trimmed.Contains('>'))
        {
            // ">" is checked first, so in "a > b.c" the dot stays inside a part, and
            // NormalizeFieldName then strips it: "a.bc". Empty segments are skipped, so "a >> b"
            // gives "a.b".
            var parts = trimmed.Split('>', StringSplitOptions.RemoveEmptyEntries);
            return string.Join(".", parts.Select(s => NormalizeFieldName(s.Trim())));
        }

        // Se contém '.', é um caminho - dividir, normalizar cada parte e juntar com '.'
        if (trimmed.Contains('.'))
        {
            var parts = trimmed.Split('.', StringSplitOptions.RemoveEmptyEntries);
            return string.Join(".", parts.Select(s => NormalizeFieldName(s.Trim())));
        }

        // Caso simples - normalizar normalmente
        return NormalizeFieldName(trimmed);
    }

    /// <summary>
    /// Torna os nomes de cabeçalho únicos adicionando sufixo (_n) aos duplicados.
    /// </summary>
    public static List<string> MakeHeadersUnique(IEnumerable<string> headers)
    {
        var result = new List<string>();
        // Matching is case-insensitive, but the suffix keeps the casing of the later header: "Id",
        // "ID" -> "Id", "ID_2". Numbering starts at 2 for the first repeat.
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        foreach (var header in headers)
        {
            // Blank headers all share the base name "column", so they get numbered too: "column",
            // "column_2".
            var normalized = string.IsNullOrWhiteSpace(header) ? "column" : header.Trim();
            if (!counts.ContainsKey(normalized))
            {
                counts[normalized] = 1;
                result.Add(normalized);
            }
            else
            {
                // A suffixed name already in use is skipped: "Id", "Id", "Id_2" -> "Id", "Id_2",
                // "Id_2_2"; "Id_2", "Id", "Id" -> "Id_2", "Id", "Id_3".
                string name;
                do name = $"{normalized}_{++counts[normalized]}"; while (counts.ContainsKey(name));
                counts[name] = 1;
                result.Add(name);
            }
        }

        return result;
    }
}
