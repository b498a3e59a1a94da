/*
 * Four severities in declaration order; Informational is zero and the default.
 */
namespace WeldeNor.UI
{
    public enum StatusSeverity { Informational, Success, Warning, Error }
}
