/*
 * Names where a pre-request token is taken from: the body or a header.
 */
namespace MeasureApi.Models;

public enum PreRequestTokenSource
{
    Body,
    Header
}
