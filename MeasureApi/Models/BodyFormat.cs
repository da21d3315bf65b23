namespace MeasureApi.Models;

/// <summary>
/// Json is the default value (0), so an unset body format is treated as JSON.
/// </summary>
public enum BodyFormat
{
    /// <summary>
    /// JSON format (application/json)
    /// </summary>
    Json,

    /// <summary>
    /// XML format (application/xml)
    /// </summary>
    Xml,

    /// <summary>
    /// Plain text format (text/plain)
    /// </summary>
    Text,

    /// <summary>
    /// HTML format (text/html)
    /// </summary>
    Html,

    /// <summary>
    /// Form data format (application/x-www-form-urlencoded)
    /// </summary>
    Form
}
