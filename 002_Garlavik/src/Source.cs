namespace Garlavik;

/// <summary>
/// Именованный текст языка.
/// </summary>
public sealed record Source(string Name, string Text)
{
	/// <summary>
	/// Maps a line of Text to its position in the original file; null when no mapping is set.
	/// </summary>
	private readonly IReadOnlyDictionary<int, SourcePosition>? originalPositions;

	// Позиция оригинального файла для строки.
	internal IReadOnlyDictionary<int, SourcePosition>? OriginalPositions
	{
		get => originalPositions;
		init => originalPositions = value;
	}
}
