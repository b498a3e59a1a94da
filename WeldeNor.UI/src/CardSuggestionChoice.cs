namespace WeldeNor.UI;

/// <summary>Käyttäjän vastaus tallennuksen jälkeiseen ehdotukseen muistaa kuitin kortti.</summary>
public enum CardSuggestionChoice
{
    /// <summary>Kortti lisätään tunnettuihin kortteihin ehdotetulla maksutavalla.</summary>
    Remember,

    /// <summary>Korttia ei ehdoteta enää koskaan.</summary>
    Never,

    /// <summary>Ei nyt: ehdotus voi tulla myöhemmin uudelleen.</summary>
    Dismissed
}
