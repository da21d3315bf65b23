/*
 * Classifies cube fields as calculated, mapped or relationship fields, coded 0 to 2.
 */
namespace MeasureApi.Models;

public enum FieldCommonType
{
    CalculatedField = 0, 
    MappedField = 1,
    RelationshipField = 2
}
