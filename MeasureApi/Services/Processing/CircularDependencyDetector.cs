using MeasureApi.Models;

namespace MeasureApi.Services.Processing;

/// <summary>
/// Détecteur de dépendances circulaires dans les champs calculés
/// </summary>
public static class CircularDependencyDetector
{
    /// <summary>
    /// Détecte les dépendances circulaires dans une liste de champs calculés
    /// </summary>
    public static HashSet<string> DetectCircularDependencies(List<CubeFieldDto> calculatedFields)
    {
        var circularFields = new HashSet<string>();
        var fieldDependencies = new Dictionary<string, List<string>>();

        // Construire le graphe de dépendances
        var calculatedFieldNames = new HashSet<string>(calculatedFields.Select(f => FieldNormalizer.NormalizeConfigFieldPath(f.Name ?? "")));
        
        foreach (var field in calculatedFields)
        {
            var fieldName = FieldNormalizer.NormalizeConfigFieldPath(field.Name ?? "");
            var formula = field.GetEffectiveFormula();
            // Only names that are themselves calculated fields become edges; plain columns and
            // unknown names cannot form a loop and are dropped.
            var dependencies = formula != null 
                ? ExtractVariables(formula).Where(v => calculatedFieldNames.Contains(v)).ToList()
                : new List<string>();
            // Duplicate normalized names overwrite each other here, so only the last field with a
            // given name keeps its dependency list.
            fieldDependencies[fieldName] = dependencies;
        }

        // Détecter les cycles avec DFS
        var visited = new HashSet<string>();
        var recursionStack = new HashSet<string>();
        
        foreach (var field in calculatedFields)
        {
            var fieldName = FieldNormalizer.NormalizeConfigFieldPath(field.Name ?? "");
            if (!visited.Contains(fieldName))
            {
                // Each new root starts from an empty stack.
                recursionStack.Clear();
                HasCycle(fieldName, new List<string>(), fieldDependencies, visited, recursionStack, circularFields);
            }
        }

        return circularFields;
    }

    /// <summary>
    /// Détection d'un cycle avec DFS
    /// </summary>
    private static bool HasCycle(
        string fieldName,
        List<string> path,
        Dictionary<string, List<string>> fieldDependencies,
        HashSet<string> visited,
        HashSet<string> recursionStack,
        HashSet<string> circularFields)
    {
        if (recursionStack.Contains(fieldName))
        {
            // Trouvé un cycle : extraire le chemin du cycle
            var cycleStart = path.IndexOf(fieldName);
            if (cycleStart != -1)
            {
                // Ajouter tous les champs du cycle
                for (int i = cycleStart; i < path.Count; i++)
                {
                    circularFields.Add(path[i]);
                }
            }
            // A self-reference such as A using A has an empty path, so the name is added on its
            // own.
            circularFields.Add(fieldName);
            return true;
        }

        // A field already fully explored without finding a cycle cannot start a new one, which
        // keeps the search linear in fields plus edges.
        if (visited.Contains(fieldName))
        {
            return false; // Déjà visité sans cycle
        }

        visited.Add(fieldName);
        recursionStack.Add(fieldName);

        var found = false;
        if (fieldDependencies.TryGetValue(fieldName, out var dependencies))
        {
            foreach (var dep in dependencies)
            {
                var newPath = new List<string>(path) { fieldName };
                // Every dependency is searched even after a cycle is found, because this field is
                // now visited and no later root comes back to the dependencies left out.
                if (HasCycle(dep, newPath, fieldDependencies, visited, recursionStack, circularFields))
                {
                    found = true;
                }
            }
        }

        recursionStack.Remove(fieldName);
        return found;
    }

    /// <summary>
    /// Extrait les noms de variables d'une formule
    /// </summary>
    private static List<string> ExtractVariables(string formula)
    {
        var variables = new List<string>();
        
        // Pattern pour ${Variable} ou [Variable]
        var bracePattern = @"\$\{([^}]+)\}";
        foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(formula, bracePattern))
        {
            var varName = match.Groups[1].Value.Trim();
            if (!string.IsNullOrEmpty(varName))
            {
                variables.Add(FieldNormalizer.NormalizeConfigFieldPath(varName));
            }
        }

        var bracketPattern = @"\[([^\]]+)\]";
        foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(formula, bracketPattern))
        {
            var varName = match.Groups[1].Value.Trim();
            if (!string.IsNullOrEmpty(varName))
            {
                variables.Add(FieldNormalizer.NormalizeConfigFieldPath(varName));
            }
        }

        // Pattern pour variables simples
        var simplePattern = @"\b([a-zA-Z_][a-zA-Z0-9_]*)\b";
        var simpleMatches = System.Text.RegularExpressions.Regex.Matches(formula, simplePattern);
        
        var reservedWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "if", "else", "then", "and", "or", "not", "true", "false", "null",
            "number", "string", "date", "boolean", "math", "abs", "round", "floor", "ceil",
            "min", "max", "sum", "avg", "count", "concat", "substring", "length",
            "trim", "upper", "lower", "year", "month", "day", "hour", "minute", "second",
            "now", "today", "datediff", "dateadd", "parsedate", "formatdate", "pow",
            "sqrt", "log", "exp"
        };

        foreach (System.Text.RegularExpressions.Match match in simpleMatches)
        {
            var varName = match.Groups[1].Value;
            // Names starting with a letter or underscore never parse as numbers, so this check
            // rarely removes anything; the reserved words list is what keeps function names out.
            if (!reservedWords.Contains(varName) && !double.TryParse(varName, out _))
            {
                variables.Add(FieldNormalizer.NormalizeConfigFieldPath(varName));
            }
        }

        // Duplicates are removed so a field used twice in a formula counts as one edge.
        return variables.Distinct().ToList();
    }

    /// <summary>
    /// Trie topologique des champs calculés pour respecter les dépendances
    /// </summary>
    public static List<CubeFieldDto> TopologicalSort(List<CubeFieldDto> calculatedFields, HashSet<string> circularFields)
    {
        var sorted = new List<CubeFieldDto>();
        var remaining = new List<CubeFieldDto>(calculatedFields);
        var resolved = new HashSet<string>();
        var dependencies = new Dictionary<string, List<string>>();

        // Construire le graphe de dépendances
        var calculatedFieldNames = new HashSet<string>(calculatedFields.Select(f => FieldNormalizer.NormalizeConfigFieldPath(f.Name ?? "")));
        foreach (var field in calculatedFields)
        {
            var fieldName = FieldNormalizer.NormalizeConfigFieldPath(field.Name ?? "");
            var formula = field.GetEffectiveFormula();
            var deps = formula != null
                ? ExtractVariables(formula).Where(v => calculatedFieldNames.Contains(v)).ToList()
                : new List<string>();
            dependencies[fieldName] = deps;
        }

        // Tri topologique avec Kahn's algorithm
        var maxIterations = calculatedFields.Count + 1;
        var iteration = 0;

        while (remaining.Count > 0 && iteration < maxIterations)
        {
            iteration++;
            var toRemove = new List<CubeFieldDto>();

            foreach (var field in remaining.ToList())
            {
                var fieldName = FieldNormalizer.NormalizeConfigFieldPath(field.Name ?? "");
                
                // Si circulaire, ajouter quand même à la fin
                if (circularFields.Contains(fieldName))
                {
                    continue;
                }

                // Vérifier si toutes les dépendances sont résolues
                var deps = dependencies.GetValueOrDefault(fieldName, new List<string>());
                // A dependency on a circular field does not block its user, so a field that uses a
                // looped field is still placed before the loop members.
                var unresolvedDeps = deps.Where(d => !resolved.Contains(d) && !circularFields.Contains(d)).ToList();

                if (unresolvedDeps.Count == 0)
                {
                    sorted.Add(field);
                    resolved.Add(fieldName);
                    toRemove.Add(field);
                }
            }

            foreach (var field in toRemove)
            {
                remaining.Remove(field);
            }

            // Si aucun champ ne peut être résolu, casser la boucle
            if (toRemove.Count == 0 && remaining.Count > 0)
            {
                break;
            }
        }

        // Ajouter les champs restants (circulaires ou avec dépendances non résolues)
        foreach (var field in remaining)
        {
            sorted.Add(field);
        }

        return sorted;
    }
}
