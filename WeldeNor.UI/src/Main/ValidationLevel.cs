/*
 * Two validation severities; Error is declared first, so default(ValidationLevel) is Error.
 */
namespace WeldeNor.UI.Main;
public enum ValidationLevel { Error, Warning }
