/*
 * Command-line entry for three commands: prepare or update a project for a target, search type
 * cards, and publish. Main strips an optional leading --базовая list and dispatches on the first
 * argument with exact option counts. Exit code 0 means success, 2 means bad usage, and 1 means an
 * exception, whose message goes to stderr.
 */
using System.Text.Json;
using Garlavik.DotNet;

internal class Program
{
  // Garlavik.DotNet подготовить|обновить [--базовая список] <форт.проект> <цель>
  // Garlavik.DotNet карточки <форт.проект> <цель> <запрос>
  // Garlavik.DotNet выложить [--базовая список] <форт.проект> <цель> <образ> <выход> <каталог компилятора> [импорты]
  private static int Main(string[] args)
  {
    try
    {
      // Options exclude the command word; ParseBaseOption may then remove a leading list pair.
      string[] options = args.Length > 0 ? args[1..] : [];
      string[]? standardModules = ParseBaseOption(ref options);
      switch (args.FirstOrDefault())
      {
        case "подготовить" or "обновить" when options.Length == 2:
          // The update flag is true only for обновить.
          Console.WriteLine(NuGetProject.Prepare(options[0], options[1], args[0] == "обновить", standardModules: standardModules));
          return 0;
        // A base list is not accepted here, so such a call falls through to usage.
        case "карточки" when options.Length == 3 && standardModules == null:
          DotNetMetadata.Card[] cards = DotNetMetadata.Search(options[0], options[1], options[2]);
          CardMatcher matcher = new() { Query = options[2] };
          DotNetMetadata.Card[] exact = [.. cards.Where(matcher.Matches)];
          // When no card matches the query exactly, all search results are printed; relaxed
          // escaping writes non-ASCII text unescaped.
          Console.WriteLine(JsonSerializer.Serialize(exact.Length > 0 ? exact : cards, new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
          return 0;
        case "выложить" when options.Length is 5 or 6:
          // ElementAtOrDefault yields null when imports are omitted, and Publish then skips the
          // import check.
          DotNetDeployment.Publish(options[0], options[1], options[2], options[3], options[4], options.ElementAtOrDefault(5), standardModules);
          return 0;
        default:
          Console.Error.WriteLine("Использование: Garlavik.DotNet подготовить|обновить [--базовая список] <форт.проект> <цель>\n"
            + "  Garlavik.DotNet карточки <форт.проект> <цель> <запрос>\n"
            + "  Garlavik.DotNet выложить [--базовая список] <форт.проект> <цель> <образ> <выход> <каталог компилятора> [импорты]");
          return 2;
      }
    }
    catch (Exception error)
    {
      Console.Error.WriteLine(error.Message);
      return 1;
    }
  }

  // Отделяет от опций список после «--базовая» и оставляет в опциях остальное.
  internal static string[] ParseBaseOption(ref string[] options)
  {
    // Example: ["--базовая", "a,,b", "p", "win64"] returns ["a","b"] and leaves ["p","win64"]; a
    // lone "--базовая" stays in options and fails the count checks.
    if (options == null || options.Length < 2 || options[0] != "--базовая")
      return null;
    string list = options[1];
    options = options[2..];
    return list.Split(',', StringSplitOptions.RemoveEmptyEntries);
  }

  private sealed class CardMatcher
  {
    public string Query;

    /// <summary>
    /// Matching ignores case: "Console" matches "System.Console" by suffix, and
    /// "Asm::System.Console" matches the combined assembly form.
    /// </summary>
    internal bool Matches(DotNetMetadata.Card card)
    {
      return card.FullName.Equals(Query, StringComparison.OrdinalIgnoreCase)
        || card.FullName.EndsWith("." + Query, StringComparison.OrdinalIgnoreCase)
        || (card.Assembly + "::" + card.FullName).Equals(Query, StringComparison.OrdinalIgnoreCase);
    }
  }
}
