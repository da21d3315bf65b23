/*
 * Names where a pre-request token is placed: a header or a query parameter.
 */
namespace MeasureApi.Models;

public enum PreRequestTokenTarget
{
    Header,
    QueryParam
}
