using System.Text.Json.Serialization;

namespace Garlavik;

/// <summary>
///   <para>Карточка публичного объекта Forth для справочника компилятора.</para>
///   <para>Карточка сообщает контракт одного знака: форму применения, смыслы параметров,
///     результат, условие отказа, проверяемый пример и раздел справочника.</para>
/// </summary>
public sealed record FortReferenceCard(
    string Name,
    string FullName,
    string Owner,
    string Signature,
    string Description,
    string[] Parameters,
    string Result,
    string Failure,
    string Example,
    string Section,
    string[] Targets = null,
    string[] PathLabels = null)
{
    /// <summary>Имя, которое вы пишете в конструкции (например <c>тк</c>).</summary>
    public string Name { get; init; } = Name;
    /// <summary>Полное имя с пакетом (например <c>Базовая.Справочник.тк</c>).</summary>
    public string FullName { get; init; } = FullName;
    /// <summary>Имя семейства-владельца, без его пакета.</summary>
    public string Owner { get; init; } = Owner;
    /// <summary>Уже записанная форма применения — её же увидит IntelliSense.</summary>
    public string Signature { get; init; } = Signature;
    /// <summary>Короткое назначение без внутреннего пути и порядка вычисления.</summary>
    public string Description { get; init; } = Description;
    /// <summary>Значения параметров: что каждый из них означает и в каких пределах.</summary>
    public string[] Parameters { get; init; } = Parameters;
    /// <summary>Результат одного проверенного вычисления.</summary>
    public string Result { get; init; } = Result;
    /// <summary>Условие, при котором вычисление не выполнится.</summary>
    public string Failure { get; init; } = Failure;
    /// <summary>Одна строка полного исходника, которую можно вычислить без дополнительного ввода.</summary>
    public string Example { get; init; } = Example;
    /// <summary>Раздел справочника через <c>/</c> (например <c>Порог/Условие</c>).</summary>
    public string Section { get; init; } = Section;
    /// <summary>Имена целей карточки; при записи в JSON опускаются, если не заданы.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string[] Targets { get; init; } = Targets;
    /// <summary>Метки путей карточки; при записи в JSON опускаются, если не заданы.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string[] PathLabels { get; init; } = PathLabels;

    /// <summary>Место карточки в справочнике: для имён из <c>Базовая.</c> — сегменты пакета
    ///   <see cref="FullName"/>, иначе <c>Язык</c> и сегменты <see cref="Section"/>.</summary>
    public string[] Path => FullName.StartsWith("Базовая.", StringComparison.Ordinal) ? FullName[..FullName.LastIndexOf('.')].Split('.') : ["Язык", ..Section.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)];
}
