/*
 * Registers the built-in native adapter procedures for the database, Python, system, USB and forms
 * sections, and turns calls to them into imported-function calls. Each Register*Library method
 * calls RegisterAdapter, which adds a Procedure under a "Базовая" namespace and attaches a
 * NativeAdapter naming the native library and exported function. When a program calls one,
 * EmitNativeAdapterCall checks the target, turns string arguments into addresses, records the
 * adapter in usedAdapters and emits an import call. EmitNativeAdapters later turns each recorded
 * adapter into one external declaration with a per-platform library file name, so it must run
 * after all calls have been lowered. The last two helpers emit calls into the hosted number
 * routines.
 */
using System.Text;

namespace Garlavik;

public static partial class FortCompiler
{
    private sealed partial class Lowering
    {
        /// <summary>
        /// Binds the "Данные" section and its "Данные.Буфер" subsection to library "db". The handle
        /// kinds link the entries: the Kind.Database from ОткрытьSQLite or ОткрытьODBC matches the
        /// first parameter of Подготовить, and the Kind.Query that Подготовить returns matches the
        /// bind, step and cell entries.
        /// </summary>
        private void RegisterDatabaseLibrary()
        {
            RegisterAdapter("Данные", "ОткрытьSQLite", "db", "fort_db_sqlite", Kind.Database, false, Kind.String);
            RegisterAdapter("Данные", "ОткрытьODBC", "db", "fort_db_odbc", Kind.Database, false, Kind.String);
            RegisterAdapter("Данные", "Готово", "db", "fort_db_valid", Kind.Bool, false, Kind.Database);
            RegisterAdapter("Данные", "Закрыть", "db", "fort_db_close", Kind.Bool, false, Kind.Database);
            RegisterAdapter("Данные", "Подготовить", "db", "fort_db_prepare", Kind.Query, false, Kind.Database, Kind.String);
            RegisterAdapter("Данные", "ДействителенЗапрос", "db", "fort_db_query_valid", Kind.Bool, false, Kind.Query);
            RegisterAdapter("Данные", "ЗакрытьЗапрос", "db", "fort_db_query_close", Kind.Bool, false, Kind.Query);
            RegisterAdapter("Данные", "СброситьЗапрос", "db", "fort_db_query_reset", Kind.Bool, false, Kind.Query);
            // Each bind entry takes the Query, then an Int32, then the value in its own kind:
            // Int64 here and for ЗадатьВещественноеБиты, String for text and date, ByteBuffer for
            // bytes, and nothing more for ЗадатьNull.
            RegisterAdapter("Данные", "ЗадатьЦелое", "db", "fort_db_bind_integer", Kind.Bool, false, Kind.Query, Kind.Int32, Kind.Int64);
            RegisterAdapter("Данные", "ЗадатьВещественноеБиты", "db", "fort_db_bind_real", Kind.Bool, false, Kind.Query, Kind.Int32, Kind.Int64);
            RegisterAdapter("Данные", "ЗадатьТекст", "db", "fort_db_bind_text", Kind.Bool, false, Kind.Query, Kind.Int32, Kind.String);
            RegisterAdapter("Данные", "ЗадатьДату", "db", "fort_db_bind_date", Kind.Bool, false, Kind.Query, Kind.Int32, Kind.String);
            RegisterAdapter("Данные", "ЗадатьБайты", "db", "fort_db_bind_blob", Kind.Bool, false, Kind.Query, Kind.Int32, Kind.ByteBuffer);
            RegisterAdapter("Данные", "ЗадатьNull", "db", "fort_db_bind_null", Kind.Bool, false, Kind.Query, Kind.Int32);
            RegisterAdapter("Данные", "Шаг", "db", "fort_db_step", Kind.Int32, false, Kind.Query);
            RegisterAdapter("Данные", "Столбцов", "db", "fort_db_columns", Kind.Int32, false, Kind.Query);
            RegisterAdapter("Данные", "ТипЯчейки", "db", "fort_db_cell_type", Kind.Int32, false, Kind.Query, Kind.Int32);
            RegisterAdapter("Данные", "Целое", "db", "fort_db_integer", Kind.Int64, false, Kind.Query, Kind.Int32, Kind.Int64);
            RegisterAdapter("Данные", "ВещественноеБиты", "db", "fort_db_real", Kind.Int64, false, Kind.Query, Kind.Int32, Kind.Int64);
            RegisterAdapter("Данные", "БайтЯчейки", "db", "fort_db_cell_byte", Kind.Int32, false, Kind.Query, Kind.Int32, Kind.Int32);
            RegisterAdapter("Данные", "БайтовВЯчейке", "db", "fort_db_cell_length", Kind.Int32, false, Kind.Query, Kind.Int32);
            RegisterAdapter("Данные", "Начать", "db", "fort_db_begin", Kind.Bool, false, Kind.Database);
            RegisterAdapter("Данные", "Подтвердить", "db", "fort_db_commit", Kind.Bool, false, Kind.Database);
            RegisterAdapter("Данные", "Откатить", "db", "fort_db_rollback", Kind.Bool, false, Kind.Database);
            // The error entries take no handle. ДлинаОшибки returns a size, and БайтОшибки returns
            // one byte per Int32 index, so text is read byte by byte up to that size.
            RegisterAdapter("Данные", "КодОшибки", "db", "fort_db_error_code", Kind.Int32, false);
            RegisterAdapter("Данные", "ДлинаОшибки", "db", "fort_db_error_size", Kind.Int32, false);
            RegisterAdapter("Данные", "БайтОшибки", "db", "fort_db_error_byte", Kind.Int32, false, Kind.Int32);
            // Because the section is "Данные.Буфер", Qualify places these entries in their own
            // namespace. That lets "Закрыть" exist here and in "Данные" without clashing. The
            // ByteBuffer returned by Создать matches the last parameter of ЗадатьБайты.
            RegisterAdapter("Данные.Буфер", "Создать", "db", "fort_db_buffer_create", Kind.ByteBuffer, false, Kind.Int32);
            RegisterAdapter("Данные.Буфер", "Записать", "db", "fort_db_buffer_write", Kind.Bool, false, Kind.ByteBuffer, Kind.Int32, Kind.Int32);
            RegisterAdapter("Данные.Буфер", "Закрыть", "db", "fort_db_buffer_close", Kind.Bool, false, Kind.ByteBuffer);
        }

        /// <summary>
        /// Binds the "Python" section to library "py". Most entries return Kind.PythonObject, which
        /// is then passed back as the object, key or argument of later entries.
        /// </summary>
        private void RegisterPythonLibrary()
        {
            RegisterAdapter("Python", "ОткрытьСреду", "py", "fort_py_initialize", Kind.Bool, false, Kind.String, Kind.String);
            RegisterAdapter("Python", "ОткрытьСредуПроекта", "py", "fort_py_initialize_project", Kind.Bool, false);
            RegisterAdapter("Python", "Импорт", "py", "fort_py_import", Kind.PythonObject, false, Kind.String);
            RegisterAdapter("Python", "Атрибут", "py", "fort_py_attribute", Kind.PythonObject, false, Kind.PythonObject, Kind.String);
            RegisterAdapter("Python", "Вызвать", "py", "fort_py_call", Kind.PythonObject, false, Kind.PythonObject, Kind.PythonObject);
            RegisterAdapter("Python", "ВызватьСКлючами", "py", "fort_py_call_keywords", Kind.PythonObject, false, Kind.PythonObject, Kind.PythonObject, Kind.PythonObject);
            RegisterAdapter("Python", "Метод", "py", "fort_py_method", Kind.PythonObject, false, Kind.PythonObject, Kind.String, Kind.PythonObject);
            RegisterAdapter("Python", "Целое", "py", "fort_py_integer", Kind.PythonObject, false, Kind.Int64);
            RegisterAdapter("Python", "Строка", "py", "fort_py_string", Kind.PythonObject, false, Kind.String);
            RegisterAdapter("Python", "Список", "py", "fort_py_list", Kind.PythonObject, false);
            RegisterAdapter("Python", "Соответствие", "py", "fort_py_dict", Kind.PythonObject, false);
            RegisterAdapter("Python", "Байты", "py", "fort_py_bytes", Kind.PythonObject, false, Kind.PythonObject);
            RegisterAdapter("Python", "Добавить", "py", "fort_py_append", Kind.Bool, false, Kind.PythonObject, Kind.PythonObject);
            RegisterAdapter("Python", "Установить", "py", "fort_py_set", Kind.Bool, false, Kind.PythonObject, Kind.PythonObject, Kind.PythonObject);
            RegisterAdapter("Python", "Получить", "py", "fort_py_item", Kind.PythonObject, false, Kind.PythonObject, Kind.PythonObject);
            RegisterAdapter("Python", "Элемент", "py", "fort_py_at", Kind.PythonObject, false, Kind.PythonObject, Kind.Int64);
            RegisterAdapter("Python", "Длина", "py", "fort_py_length", Kind.Int64, false, Kind.PythonObject);
            RegisterAdapter("Python", "ВЦелое", "py", "fort_py_as_integer", Kind.Int64, false, Kind.PythonObject, Kind.Int64);
            RegisterAdapter("Python", "ДлинаБайтов", "py", "fort_py_size", Kind.Int64, false, Kind.PythonObject);
            RegisterAdapter("Python", "Байт", "py", "fort_py_byte", Kind.Int32, false, Kind.PythonObject, Kind.Int64);
            // ИзБуфера and ВБуфер declare Kind.Address parameters, so EmitNativeAdapterCall calls
            // RequireUnsafe for every call to them.
            RegisterAdapter("Python", "ИзБуфера", "py", "fort_py_copy_buffer", Kind.PythonObject, false, Kind.Address, Kind.Int64);
            RegisterAdapter("Python", "ВБуфер", "py", "fort_py_write_buffer", Kind.Bool, false, Kind.PythonObject, Kind.Address, Kind.Int64);
            RegisterAdapter("Python", "Действителен", "py", "fort_py_valid", Kind.Bool, false, Kind.PythonObject);
            RegisterAdapter("Python", "Закрыть", "py", "fort_py_close", Kind.Bool, false, Kind.PythonObject);
            RegisterAdapter("Python", "ДлинаОшибки", "py", "fort_py_error_size", Kind.Int32, false);
            RegisterAdapter("Python", "БайтОшибки", "py", "fort_py_error_byte", Kind.Int32, false, Kind.Int32);
            RegisterAdapter("Python", "ТекстОшибки", "py", "fort_py_error_text", Kind.String, false);
        }

        /// <summary>
        /// The "ОС", "Процессы", "Потоки" and "Порты" sections all bind to library "system". Each
        /// section gets its own namespace, so the repeated names "Закрыть" and "Действителен" stay
        /// apart.
        /// </summary>
        private void RegisterSystemLibrary()
        {
            RegisterAdapter("ОС", "ЛогическихПроцессоров", "system", "fort_system_cores", Kind.Int32, false);
            RegisterAdapter("ОС", "ПамятьБайт", "system", "fort_system_memory", Kind.Int64, false);
            RegisterAdapter("ОС", "КодОшибки", "system", "fort_system_error_code", Kind.Int32, false);
            RegisterAdapter("ОС", "ДлинаОшибки", "system", "fort_system_error_size", Kind.Int32, false);
            RegisterAdapter("ОС", "БайтОшибки", "system", "fort_system_error_byte", Kind.Int32, false, Kind.Int32);
            RegisterAdapter("Процессы", "Создать", "system", "fort_process_create", Kind.NativeProcess, false, Kind.String);
            RegisterAdapter("Процессы", "Действителен", "system", "fort_process_valid", Kind.Bool, false, Kind.NativeProcess);
            RegisterAdapter("Процессы", "Аргумент", "system", "fort_process_argument", Kind.Bool, false, Kind.NativeProcess, Kind.String);
            RegisterAdapter("Процессы", "Запустить", "system", "fort_process_start", Kind.Bool, false, Kind.NativeProcess);
            RegisterAdapter("Процессы", "Ждать", "system", "fort_process_wait", Kind.Int32, false, Kind.NativeProcess, Kind.Int32);
            RegisterAdapter("Процессы", "КодЗавершения", "system", "fort_process_code", Kind.Int32, false, Kind.NativeProcess, Kind.Int32);
            RegisterAdapter("Процессы", "Завершить", "system", "fort_process_terminate", Kind.Bool, false, Kind.NativeProcess);
            RegisterAdapter("Процессы", "Закрыть", "system", "fort_process_close", Kind.Bool, false, Kind.NativeProcess);
            RegisterAdapter("Потоки", "ФайлПроцесса", "system", "fort_process_file", Kind.Bool, false, Kind.NativeProcess, Kind.Int32, Kind.String);
            // КаналПроцесса takes a Kind.ProcessChannel, as made by СоздатьКанал, along with the
            // process and an Int32.
            RegisterAdapter("Потоки", "КаналПроцесса", "system", "fort_process_channel", Kind.Bool, false, Kind.NativeProcess, Kind.Int32, Kind.ProcessChannel);
            RegisterAdapter("Потоки", "СоздатьКанал", "system", "fort_channel_create", Kind.ProcessChannel, false);
            RegisterAdapter("Потоки", "ИзКанала", "system", "fort_channel_read", Kind.Int32, false, Kind.ProcessChannel);
            RegisterAdapter("Потоки", "ВКанал", "system", "fort_channel_write", Kind.Bool, false, Kind.ProcessChannel, Kind.Int32);
            RegisterAdapter("Потоки", "ЗакончитьЗаписьВКанал", "system", "fort_channel_eof", Kind.Bool, false, Kind.ProcessChannel);
            RegisterAdapter("Потоки", "ЗакрытьКанал", "system", "fort_channel_close", Kind.Bool, false, Kind.ProcessChannel);
            // fort_port_open is one of the two functions for which RegisterAdapter supplies real
            // parameter names. Its six kinds line up with the six names in that table.
            RegisterAdapter("Порты", "Открыть", "system", "fort_port_open", Kind.SerialPort, false, Kind.String, Kind.Int32, Kind.Int32, Kind.Int32, Kind.Int32, Kind.Int32);
            RegisterAdapter("Порты", "Действителен", "system", "fort_port_valid", Kind.Bool, false, Kind.SerialPort);
            RegisterAdapter("Порты", "ПрочитатьБайт", "system", "fort_port_read", Kind.Int32, false, Kind.SerialPort);
            RegisterAdapter("Порты", "ЗаписатьБайт", "system", "fort_port_write", Kind.Bool, false, Kind.SerialPort, Kind.Int32);
            RegisterAdapter("Порты", "Закрыть", "system", "fort_port_close", Kind.Bool, false, Kind.SerialPort);
            RegisterAdapter("Порты", "Список", "system", "fort_ports_list", Kind.SerialPortList, false);
            RegisterAdapter("Порты", "Количество", "system", "fort_ports_count", Kind.Int32, false, Kind.SerialPortList);
            RegisterAdapter("Порты", "БайтовИмени", "system", "fort_ports_name_size", Kind.Int32, false, Kind.SerialPortList, Kind.Int32);
            RegisterAdapter("Порты", "БайтИмени", "system", "fort_ports_name_byte", Kind.Int32, false, Kind.SerialPortList, Kind.Int32, Kind.Int32);
            // ОткрытьИзСписка has seven kinds and no name table, so its parameters get the
            // fallback names "путь¦1" to "путь¦7".
            RegisterAdapter("Порты", "ОткрытьИзСписка", "system", "fort_ports_open_at", Kind.SerialPort, false, Kind.SerialPortList, Kind.Int32, Kind.Int32, Kind.Int32, Kind.Int32, Kind.Int32, Kind.Int32);
            RegisterAdapter("Порты", "ЗакрытьСписок", "system", "fort_ports_list_close", Kind.Bool, false, Kind.SerialPortList);
        }

        /// <summary>
        /// Binds the "USB" section to library "usb". The Kind.UsbList from Список feeds Количество,
        /// Свойство and Открыть, and Открыть returns the Kind.UsbDevice used by Передача.
        /// </summary>
        private void RegisterUsbLibrary()
        {
            RegisterAdapter("USB", "Список", "usb", "fort_usb_list", Kind.UsbList, false);
            RegisterAdapter("USB", "Количество", "usb", "fort_usb_count", Kind.Int32, false, Kind.UsbList);
            RegisterAdapter("USB", "Свойство", "usb", "fort_usb_property", Kind.Int32, false, Kind.UsbList, Kind.Int32, Kind.Int32);
            RegisterAdapter("USB", "ЗакрытьСписок", "usb", "fort_usb_list_close", Kind.Bool, false, Kind.UsbList);
            RegisterAdapter("USB", "Открыть", "usb", "fort_usb_open", Kind.UsbDevice, false, Kind.UsbList, Kind.Int32, Kind.Int32);
            RegisterAdapter("USB", "Действительно", "usb", "fort_usb_valid", Kind.Bool, false, Kind.UsbDevice);
            // Передача declares a Kind.Address parameter, so every call to it goes through
            // RequireUnsafe in EmitNativeAdapterCall.
            RegisterAdapter("USB", "Передача", "usb", "fort_usb_transfer", Kind.Int32, false, Kind.UsbDevice, Kind.Int32, Kind.Address, Kind.Int32, Kind.Int32, Kind.Bool);
            RegisterAdapter("USB", "Закрыть", "usb", "fort_usb_close", Kind.Bool, false, Kind.UsbDevice);
            RegisterAdapter("USB", "КодОшибки", "usb", "fort_usb_error_code", Kind.Int32, false);
            RegisterAdapter("USB", "БайтовПередано", "usb", "fort_usb_transfer_count", Kind.Int32, false);
            RegisterAdapter("USB", "ДлинаОшибки", "usb", "fort_usb_error_size", Kind.Int32, false);
            RegisterAdapter("USB", "БайтОшибки", "usb", "fort_usb_error_byte", Kind.Int32, false, Kind.Int32);
        }

        /// <summary>
        /// Declares one native-backed procedure. For example, ("Данные", "Подготовить", "db",
        /// "fort_db_prepare", Kind.Query, false, Kind.Database, Kind.String) yields procedure
        /// Подготовить in Qualify("Базовая", "Данные"). Its symbol is "_форт_os_fort_db_prepare",
        /// it has parameters "путь¦1": Database and "путь¦2": String, and its result is Query.
        /// </summary>
        private void RegisterAdapter(string section, string name, string library, string function, Kind result, bool windowsPath = false, params Kind[] kinds)
        {
            string qualified = Qualify("Базовая", section);
            // The namespace is registered before the procedure is added under it. This happens on
            // every call, including repeated calls for the same section.
            RegisterNamespace(qualified);
            Token token = new(name, qualified + ".ф", 1, 1, Form.Identifier);
            // Only fort_forms_dialog_show and fort_port_open get named parameters. Every other
            // function matches the empty default.
            string[] names = function switch { "fort_forms_dialog_show" => ["диалог", "по_умолчанию", "отмена", "значок"], "fort_port_open" => ["путь", "скорость", "биты_данных", "чётность", "стоп_биты", "таймаут_мс"], _ => [] };
            // An index past the end of the name table falls back to "путь¦" plus its 1-based
            // position. For example, the third parameter of fort_db_bind_text becomes "путь¦3".
            Parameter[] parameters = kinds.Select((kind, index) => new Parameter(new Token(index < names.Length ? names[index] : "путь¦" + (index + 1), "", 0, 0, Form.Identifier), kind)).ToArray();
            // The symbol is the exported function name with the "_форт_os_" prefix.
            // EmitNativeAdapterCall emits this symbol as the import target, and EmitNativeAdapters
            // keys its externals on it. The NativeAdapter carries the library, function and
            // windowsPath flag for lowering.
            AddProcedure(new Procedure(token, "_форт_os_" + function, parameters, result, new Unit([], qualified, true, ""), 0, false, false, false, null, null, null, null, Access.Project, new(library, function, windowsPath)));
        }

        /// <summary>
        /// Binds the "Формы" section to library "forms". EmitNativeAdapterCall reports these
        /// entries through Fail unless the target is "win64".
        /// </summary>
        private void RegisterFormsLibrary()
        {
            RegisterAdapter("Формы", "Создать", "forms", "fort_forms_create", Kind.Bool, false, Kind.String, Kind.Int32, Kind.Int32, Kind.Int32, Kind.Int32, Kind.Int32);
            RegisterAdapter("Формы", "Добавить", "forms", "fort_forms_add", Kind.Bool, false, Kind.Int32, Kind.Int32, Kind.String, Kind.Int32, Kind.Int32, Kind.Int32, Kind.Int32, Kind.Bool);
            RegisterAdapter("Формы", "СледующееСобытие", "forms", "fort_forms_next", Kind.Int32, false);
            RegisterAdapter("Формы", "Закрыть", "forms", "fort_forms_close", Kind.Bool, false);
            RegisterAdapter("Формы", "УстановитьТекст", "forms", "fort_forms_set_text", Kind.Bool, false, Kind.Int32, Kind.String);
            RegisterAdapter("Формы", "Уведомить", "forms", "fort_forms_notify", Kind.Bool, false, Kind.String, Kind.String);
            RegisterAdapter("Формы", "СоздатьДиалог", "forms", "fort_forms_dialog_create", Kind.Int32, false, Kind.String, Kind.String);
            RegisterAdapter("Формы", "ДобавитьКнопкуДиалога", "forms", "fort_forms_dialog_button_basic", Kind.Bool, false, Kind.Int32, Kind.Int32, Kind.String);
            RegisterAdapter("Формы", "ДобавитьКнопкуДиалогаСОтветом", "forms", "fort_forms_dialog_button", Kind.Bool, false, Kind.Int32, Kind.Int32, Kind.String, Kind.Worker);
            // These four kinds line up with the four names for fort_forms_dialog_show in
            // RegisterAdapter.
            RegisterAdapter("Формы", "ПоказатьДиалог", "forms", "fort_forms_dialog_show", Kind.Int32, false, Kind.Int32, Kind.Int32, Kind.Int32, Kind.Int32);
            RegisterAdapter("Формы", "ЗакрытьДиалог", "forms", "fort_forms_dialog_close", Kind.Bool, false, Kind.Int32);
            RegisterAdapter("Формы", "Текст", "forms", "fort_forms_text", Kind.String, false, Kind.Int32);
            RegisterAdapter("Формы", "Отмечен", "forms", "fort_forms_checked", Kind.Bool, false, Kind.Int32);
            RegisterAdapter("Формы", "УстановитьОтметку", "forms", "fort_forms_set_checked", Kind.Bool, false, Kind.Int32, Kind.Bool);
            RegisterAdapter("Формы", "Доступность", "forms", "fort_forms_enable", Kind.Bool, false, Kind.Int32, Kind.Bool);
            RegisterAdapter("Формы", "Видимость", "forms", "fort_forms_visible", Kind.Bool, false, Kind.Int32, Kind.Bool);
        }

        /// <summary>
        /// Lowers one call to an adapter procedure. It rewrites String arguments in place in the
        /// caller's list, replacing each with a saved Address local. It then loads the arguments
        /// and emits an import call to procedure.Symbol.
        /// </summary>
        private void EmitNativeAdapterCall(Token name, Procedure procedure, NativeAdapter adapter, List<Local> arguments)
        {
            // Only the "win64" and "linux64" targets can call native adapters. Any other target is
            // reported through Fail with the procedure's name.
            if (target is not "win64" and not "linux64") Fail(name, $"«{name.Text}» доступно в исполняемых программах Windows x64 и Linux x64");
            if (adapter.Library == "forms" && target != "win64") Fail(name, $"«{name.Text}» доступно для форм Windows x64");
            // A parameter declared as Kind.Address makes the whole call require an unsafe context.
            if (procedure.Parameters.Any(parameter => parameter.Type == Kind.Address)) RequireUnsafe(name);
            // TryAdd keeps the first adapter stored for a symbol, so repeated calls to the same
            // procedure record it once. EmitNativeAdapters later declares one external per entry.
            usedAdapters.TryAdd(procedure.Symbol, adapter);
            for (int index = 0; index < arguments.Count; index++)
            {
                Local value = arguments[index];
                // String arguments are passed to native code as addresses. Each one is loaded into
                // the accumulator, converted by StringAddress, and saved as a new Address local
                // that replaces the original in the list.
                if (value.Type == Kind.String)
                {
                    Load(value, Acc(Kind.String));
                    // The path flag is set only for the first argument, and only when the
                    // adapter's WindowsPath is set and the platform is Windows.
                    StringAddress(index == 0 && adapter.WindowsPath && platform == Platform.Windows);
                    arguments[index] = Save(Kind.Address);
                }
            }
            // The argument list now has Address locals in place of strings, so LoadArguments
            // places pointers rather than string values.
            LoadArguments(procedure, arguments);
            Emit("вызов_импорта " + procedure.Symbol);
        }
        /// <summary>
        /// Writes one external declaration for each adapter recorded in usedAdapters. Adapters that
        /// were registered but never called get no declaration.
        /// </summary>
        private void EmitNativeAdapters(StringBuilder program)
        {
            foreach ((string symbol, NativeAdapter adapter) in usedAdapters)
            {
                // The library file is named from adapter.Library: library "db" becomes
                // "fort_db.dll" on Windows and "libfort_db.so" on any other platform.
                string library = platform == Platform.Windows
                    ? "fort_" + adapter.Library + ".dll"
                    : "libfort_" + adapter.Library + ".so";
                EmitExternal(program, symbol, adapter.Function, library);
            }
        }

        /// <summary>
        /// Emits a call to the hosted routine "_форт_num_" + routine, for example "_форт_num_pack".
        /// Targets other than "win64" and "linux64" are reported through Fail.
        /// </summary>
        private void EmitNumberCall(string routine, Token origin)
        {
            if (target is not "win64" and not "linux64") Fail(origin, "Тип «число» доступен в программах Windows x64 и Linux x64. Для машинного интерфейса задайте разрядность.");
            // Adding NumberValues to hostedGroups records that the program uses the number
            // routines.
            hostedGroups.Add(HostedGroup.NumberValues);
            MoveFirstAddressArgument();
            Emit("вызов _форт_num_" + routine);
        }

        /// <summary>
        /// Packs the value being lowered into a number by calling the "pack" routine. The second
        /// argument is a flag that is 1 for Kind.Decimal and 0 for any other kind.
        /// </summary>
        private void PackNumber(Kind type, Token origin)
        {
            // An Int32 value is widened first, so "pack" always sees a widened value.
            if (type == Kind.Int32) Widen(false);
            // edx and esi are the second integer-argument registers in the Windows x64 and System
            // V conventions, so the decimal flag lands in the second argument on either platform.
            Emit((platform == Platform.Windows ? "edx" : "esi") + $" <- {(type == Kind.Decimal ? 1 : 0)}");
            EmitNumberCall("pack", origin);
        }
    }
}
