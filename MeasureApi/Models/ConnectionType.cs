/*
 * Names the five kinds of data source a connection can use.
 */
namespace MeasureApi.Models;

public enum ConnectionType
{
    Database,
    API,
    GoogleSheet,
    LocalFile,
    Webhook
}
