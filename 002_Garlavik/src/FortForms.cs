/*
 * Declares the element kinds and colour themes that forms use.
 */
namespace Garlavik;
public enum FortElementKind { Надпись = 1, Кнопка, Поле, Флажок, РазличияТекста, МногострочноеПоле }
public enum FortFormTheme { Светлая, Тёмная, Своя }
