using System;
using System.Linq;

namespace Cyriren.SearchEngine;

/// <summary>
/// Методы расширения для построения определений токенов и компонентов.
/// Предоставляют fluent-интерфейс для конфигурации разбора документов в токены и задания свойств токенов.
/// </summary>
public static class BuidersExtensionMethods {
	/// <summary>
	/// Индексирует все значения <typeparamref name="T"/> как известные значения.
	/// </summary>
	/// <typeparam name="T">Enum тип.</typeparam>
	/// <typeparam name="DOCUMENT">Тип документа.</typeparam>
	/// <typeparam name="PARENT">Родительский тип.</typeparam>
	/// <param name="self">Экземпляр строителя.</param>
	/// <returns>Ссылка на строитель для цепочечных вызовов.</returns>
	public static TokenDefinitionBuilder<T, DOCUMENT, PARENT> IndexAllValuesAsKnown<T, DOCUMENT, PARENT>(this TokenDefinitionBuilder<T, DOCUMENT, PARENT> self) where T : struct, Enum {
		var values = Enum.GetValues<T>();
		// OfType only re-types the array for the KnownValues overload; it filters nothing out.
		self.KnownValues(values.OfType<T>().ToArray());

		return self;
	}

	/// <summary>
	/// Индексирует все значения <typeparamref name="T"/> как известные значения.
	/// </summary>
	/// <typeparam name="T">Enum тип.</typeparam>
	/// <typeparam name="DOCUMENT">Тип документа.</typeparam>
	/// <param name="self">Интерфейс строителя токенов.</param>
	/// <returns>Интерфейс для цепочечных вызовов.</returns>
	public static ITokenDefinitionBuilder<T, DOCUMENT> IndexAllValuesAsKnown<T, DOCUMENT>(this ITokenDefinitionBuilder<T, DOCUMENT> self) where T : struct, Enum {
		var values = Enum.GetValues<T>();
		self.KnownValues(values);

		return self;
	}

	/// <summary>
	/// Задает строковое представление true.
	/// </summary>
	/// <typeparam name="DOCUMENT">Тип документа.</typeparam>
	/// <typeparam name="PARENT">Родительский тип.</typeparam>
	/// <param name="self">Экземпляр строителя.</param>
	/// <param name="trueString">Строка для представления true.</param>
	/// <returns>Ссылка на строитель для цепочечных вызовов.</returns>
	public static TokenDefinitionBuilder<bool, DOCUMENT, PARENT> StringIfTrue<DOCUMENT, PARENT>(this TokenDefinitionBuilder<bool, DOCUMENT, PARENT> self, string trueString) {
		// The other string is read from the delegate set so far, so calling StringIfFalse then
		// StringIfTrue keeps both. Called first, the other side is null.
		var falseString = ((ITokenDefinitionBuilderSupport<bool>)self).GetStringValueDelagate?.Invoke(false);
		// doIndex false means the string is stored as a value but not indexed.
		self.String(x => x ? trueString : falseString, doIndex: false, isStringValueIndex: null);

		return self;
	}

	/// <summary>
	/// Задает строковое представление false.
	/// </summary>
	/// <typeparam name="DOCUMENT">Тип документа.</typeparam>
	/// <typeparam name="PARENT">Родительский тип.</typeparam>
	/// <param name="self">Экземпляр строителя.</param>
	/// <param name="falseString">Строка для представления false.</param>
	/// <returns>Ссылка на строитель для цепочечных вызовов.</returns>
	public static TokenDefinitionBuilder<bool, DOCUMENT, PARENT> StringIfFalse<DOCUMENT, PARENT>(this TokenDefinitionBuilder<bool, DOCUMENT, PARENT> self, string falseString) {
		var trueString = ((ITokenDefinitionBuilderSupport<bool>)self).GetStringValueDelagate?.Invoke(true);
		self.String(x => x ? trueString : falseString, doIndex: false, isStringValueIndex: null);

		return self;
	}
	/// <summary>
	/// Задает строковое представление true.
	/// </summary>
	/// <typeparam name="DOCUMENT">Тип документа.</typeparam>
	/// <param name="self">Интерфейс строителя токенов.</param>
	/// <param name="trueString">Строка для представления true.</param>
	/// <returns>Интерфейс для цепочечных вызовов.</returns>
	public static ITokenDefinitionBuilder<bool, DOCUMENT> StringIfTrue<DOCUMENT>(this ITokenDefinitionBuilder<bool, DOCUMENT> self, string trueString) {
		var falseString = ((ITokenDefinitionBuilderSupport<bool>)self).GetStringValueDelagate?.Invoke(false);
		self.String(x => x ? trueString : falseString, doIndex: false, isStringValueIndex: null);

		return self;
	}
	/// <summary>
	/// Задает строковое представление false.
	/// </summary>
	/// <typeparam name="DOCUMENT">Тип документа.</typeparam>
	/// <param name="self">Интерфейс строителя токенов.</param>
	/// <param name="falseString">Строка для представления false.</param>
	/// <returns>Интерфейс для цепочечных вызовов.</returns>
	public static ITokenDefinitionBuilder<bool, DOCUMENT> StringIfFalse<DOCUMENT>(this ITokenDefinitionBuilder<bool, DOCUMENT> self, string falseString) {
		var trueString = ((ITokenDefinitionBuilderSupport<bool>)self).GetStringValueDelagate?.Invoke(true);
		self.String(x => x ? trueString : falseString, doIndex: false, isStringValueIndex: null);

		return self;
	}
}
