namespace WeldeNor.Procountor;

/// <summary>
/// Välityspalvelu, joka vaihtaa yrityksen API-avaimen Procountorin bearer-tunnisteeseen
/// integraation omilla asiakastunnuksilla, joita ohjelma ei itse sisällä.
/// </summary>
public interface IProcountorTokenBroker
{
    /// <param name="environment"><see cref="ProcountorEnvironment.ProductionName"/> or <see cref="ProcountorEnvironment.TestName"/>.</param>
    /// <param name="apiKey">The company's Procountor API key.</param>
    Task<ProcountorBrokeredToken> GetTokenAsync(string environment, string apiKey, CancellationToken cancellationToken);
}
