namespace Garlavik;

/// <summary>
/// Only Target is required; Origin defaults to zero, DebugLines is off, and both readers stay null
/// unless set.
/// </summary>
public sealed record BuildOptions(string Target, ulong Origin = 0, bool DebugLines = false)
{
	/// <summary>
	/// Читает относительный файл ФОРТ по каноническому имени из Source.Name текущего файла.
	/// </summary>
	public Func<Source, string, Source>? ReadFortImport { get; init; }

	/// <summary>
	/// Читает относительный GARLAVIK-модуль по каноническому имени из Source.Name текущего файла.
	/// </summary>
	public Func<string, Source>? ReadGarlavikInclude { get; init; }

	/// <summary>
	/// Помечает PE как Windows-приложение без консоли вместо консольного.
	/// </summary>
	public bool WindowsGui { get; init; }
}
