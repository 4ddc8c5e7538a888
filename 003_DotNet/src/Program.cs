using Garlavik.DotNet;

internal class Program
{
  // Отделяет от опций список после «--базовая» и оставляет в опциях остальное.
  internal static string[] ParseBaseOption(ref string[] options)
  {
    string[] args = options;
    // Returns null and leaves options unchanged unless "--базовая" comes first and is followed by
    // its list.
    if (args == null || args.Length < 2 || args[0] != "--базовая")
      return null;
    string list = args[1];
    options = args[2..];
    return list.Split(',', StringSplitOptions.RemoveEmptyEntries);
  }

  private sealed class CardMatcher
  {
    public string query;

    internal bool Matches(DotNetMetadata.Card card)
    {
      // A query matches the exact full name, a dotted suffix such as "List" for "X.List", or
      // "assembly::full name".
      return card.FullName.Equals(query, StringComparison.OrdinalIgnoreCase)
        || card.FullName.EndsWith("." + query, StringComparison.OrdinalIgnoreCase)
        || (card.Assembly + "::" + card.FullName).Equals(query, StringComparison.OrdinalIgnoreCase);
    }
  }
}
