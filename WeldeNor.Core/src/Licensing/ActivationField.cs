namespace WeldeNor.Core.Licensing;

/// <summary>Aktivointilomakkeen kenttä, johon virhe liittyy.</summary>
public enum ActivationField
{
    Key,
    BusinessId,
    Name,
    Street,
    PostalCode,
    City,
    Email,
    Phone,
    Code,
}
