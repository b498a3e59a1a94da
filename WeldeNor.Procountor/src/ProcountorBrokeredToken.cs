using System.Text.Json;

namespace WeldeNor.Procountor;

/// <summary>
/// The valtenor.ai token broker's answer: a short-lived Procountor bearer token and, when present,
/// <paramref name="CompanyTicket"/>, the company's own Procountor identity.
/// The text form leaves out the token and the ticket.
/// </summary>
public sealed record ProcountorBrokeredToken(
    string AccessToken,
    string TokenType,
    int ExpiresIn,
    string? CompanyTicket = null)
{
    /// <summary>
    /// AccessToken and CompanyTicket are left out, so logging or formatting the record never writes
    /// them.
    /// </summary>
    public override string ToString()
        => $"ProcountorBrokeredToken {{ TokenType = {TokenType}, ExpiresIn = {ExpiresIn} }}";
}
