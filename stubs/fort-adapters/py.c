/* Stands in for libfort_py, the native adapter library behind Базовая.Python (RegisterPythonLibrary): an
 * embedded CPython through libpython3. The contract is in fort_adapter.h.
 * - ОткрытьСреду(дом, пути): дом is the Python home (PYTHONHOME; empty keeps the interpreter's own), пути
 *   are folders (separated by ':') put first on sys.path. ОткрытьСредуПроекта opens the environment that is
 *   laid beside the program: its folder on sys.path, and its python/ folder as the home where there is one.
 * - Every object handed out is a new reference that Закрыть gives back. Вызвать and ВызватьСКлючами take the
 *   positional arguments as a list (or any sequence) and the keywords as a dict; Метод calls a method by name.
 * - ВЦелое answers its second argument when the object is no integer; ВБуфер copies at most its length and
 *   answers да when the object's bytes all fit.
 * - A raised exception is kept as «Type: message» for ДлинаОшибки, БайтОшибки and ТекстОшибки. */
#define PY_SSIZE_T_CLEAN
#include <Python.h>
#include "fort_adapter.h"
#include <unistd.h>

/* The embedding thread lets go of the interpreter; each call takes it, so ФОРТ workers may call too. */
#define ENTER PyGILState_STATE gil = PyGILState_Ensure()
#define LEAVE(value) do { __typeof__(value) result_ = (value); PyGILState_Release(gil); return result_; } while (0)

static PyObject *kept(PyObject *object)
{
    if (object) return object;
    PyObject *type, *value, *trace;
    PyErr_Fetch(&type, &value, &trace);
    PyErr_NormalizeException(&type, &value, &trace);
    PyObject *text = value ? PyObject_Str(value) : NULL;
    const char *name = type ? ((PyTypeObject *)type)->tp_name : "Error";
    const char *message = text ? PyUnicode_AsUTF8(text) : NULL;
    char line[1024];
    snprintf(line, sizeof line, "%s: %s", name, message ? message : "");
    fort_fail(-1, line);
    Py_XDECREF(text);
    Py_XDECREF(type);
    Py_XDECREF(value);
    Py_XDECREF(trace);
    PyErr_Clear();
    return NULL;
}

static int done(int status)
{
    if (status < 0) kept(NULL);
    return status >= 0;
}

static int start(const char *home, const char *paths)
{
    if (Py_IsInitialized()) return 1;
    PyConfig config;
    PyConfig_InitPythonConfig(&config);
    PyStatus status = home && *home ? PyConfig_SetBytesString(&config, &config.home, home) : PyStatus_Ok();
    if (!PyStatus_Exception(status)) status = Py_InitializeFromConfig(&config);
    PyConfig_Clear(&config);
    if (PyStatus_Exception(status)) {
        fort_fail(-1, status.err_msg ? status.err_msg : "Python could not start");
        return 0;
    }
    PyObject *path = PySys_GetObject("path");
    char *copy = strdup(paths ? paths : ""), *rest = copy;
    Py_ssize_t at = 0;
    for (char *folder; (folder = strsep(&rest, ":"));)
        if (*folder) {
            PyObject *entry = PyUnicode_FromString(folder);
            PyList_Insert(path, at++, entry);
            Py_XDECREF(entry);
        }
    free(copy);
    PyEval_SaveThread();
    return 1;
}

FORT_EXPORT int fort_py_initialize(const char *home, const char *paths) { return start(home, paths); }

FORT_EXPORT int fort_py_initialize_project(void)
{
    char program[4096], home[4200];
    ssize_t length = readlink("/proc/self/exe", program, sizeof program - 1);
    if (length < 0) length = 0;
    program[length] = 0;
    char *slash = strrchr(program, '/');
    if (slash) *slash = 0;
    snprintf(home, sizeof home, "%s/python", program);
    return start(access(home, F_OK) == 0 ? home : "", program);
}

FORT_EXPORT void *fort_py_import(const char *name) { ENTER; LEAVE(kept(PyImport_ImportModule(name))); }

FORT_EXPORT void *fort_py_attribute(PyObject *object, const char *name)
{
    if (!object) return NULL;
    ENTER;
    LEAVE(kept(PyObject_GetAttrString(object, name)));
}

static PyObject *call(PyObject *callable, PyObject *arguments, PyObject *keywords)
{
    if (!callable) return NULL;
    PyObject *tuple = arguments ? PySequence_Tuple(arguments) : PyTuple_New(0);
    PyObject *result = tuple ? PyObject_Call(callable, tuple, keywords) : NULL;
    Py_XDECREF(tuple);
    return kept(result);
}

FORT_EXPORT void *fort_py_call(PyObject *callable, PyObject *arguments) { ENTER; LEAVE(call(callable, arguments, NULL)); }

FORT_EXPORT void *fort_py_call_keywords(PyObject *callable, PyObject *arguments, PyObject *keywords)
{
    ENTER;
    LEAVE(call(callable, arguments, keywords));
}

FORT_EXPORT void *fort_py_method(PyObject *object, const char *name, PyObject *arguments)
{
    if (!object) return NULL;
    ENTER;
    PyObject *method = kept(PyObject_GetAttrString(object, name));
    PyObject *result = call(method, arguments, NULL);
    Py_XDECREF(method);
    LEAVE(result);
}

FORT_EXPORT void *fort_py_integer(int64_t value) { ENTER; LEAVE(kept(PyLong_FromLongLong(value))); }

FORT_EXPORT void *fort_py_string(const char *text) { ENTER; LEAVE(kept(PyUnicode_FromString(text))); }

FORT_EXPORT void *fort_py_list(void) { ENTER; LEAVE(kept(PyList_New(0))); }

FORT_EXPORT void *fort_py_dict(void) { ENTER; LEAVE(kept(PyDict_New())); }

FORT_EXPORT void *fort_py_bytes(PyObject *object)
{
    if (!object) return NULL;
    ENTER;
    LEAVE(kept(PyBytes_FromObject(object)));
}

FORT_EXPORT int fort_py_append(PyObject *list, PyObject *item)
{
    if (!list || !item) return 0;
    ENTER;
    LEAVE(done(PyList_Append(list, item)));
}

FORT_EXPORT int fort_py_set(PyObject *container, PyObject *key, PyObject *value)
{
    if (!container || !key || !value) return 0;
    ENTER;
    LEAVE(done(PyObject_SetItem(container, key, value)));
}

FORT_EXPORT void *fort_py_item(PyObject *container, PyObject *key)
{
    if (!container || !key) return NULL;
    ENTER;
    LEAVE(kept(PyObject_GetItem(container, key)));
}

FORT_EXPORT void *fort_py_at(PyObject *sequence, int64_t index)
{
    if (!sequence) return NULL;
    ENTER;
    LEAVE(kept(PySequence_GetItem(sequence, (Py_ssize_t)index)));
}

FORT_EXPORT int64_t fort_py_length(PyObject *object)
{
    if (!object) return -1;
    ENTER;
    Py_ssize_t length = PyObject_Length(object);
    if (length < 0) kept(NULL);
    LEAVE((int64_t)length);
}

FORT_EXPORT int64_t fort_py_as_integer(PyObject *object, int64_t otherwise)
{
    if (!object) return otherwise;
    ENTER;
    long long value = PyLong_Check(object) ? PyLong_AsLongLong(object) : -1;
    if (!PyLong_Check(object) || (value == -1 && PyErr_Occurred())) {
        PyErr_Clear();
        LEAVE(otherwise);
    }
    LEAVE((int64_t)value);
}

/* The object's bytes (bytes, bytearray or anything with a buffer), or -1. */
static Py_ssize_t view(PyObject *object, Py_buffer *buffer)
{
    if (!object || PyObject_GetBuffer(object, buffer, PyBUF_SIMPLE) < 0) {
        if (object) kept(NULL);
        return -1;
    }
    return buffer->len;
}

FORT_EXPORT int64_t fort_py_size(PyObject *object)
{
    Py_buffer buffer;
    ENTER;
    Py_ssize_t size = view(object, &buffer);
    if (size >= 0) PyBuffer_Release(&buffer);
    LEAVE((int64_t)size);
}

FORT_EXPORT int32_t fort_py_byte(PyObject *object, int64_t index)
{
    Py_buffer buffer;
    ENTER;
    Py_ssize_t size = view(object, &buffer);
    int32_t value = -1;
    if (size >= 0) {
        if (index >= 0 && index < size) value = ((unsigned char *)buffer.buf)[index];
        PyBuffer_Release(&buffer);
    }
    LEAVE(value);
}

FORT_EXPORT void *fort_py_copy_buffer(const void *address, int64_t length)
{
    if (!address || length < 0) return NULL;
    ENTER;
    LEAVE(kept(PyBytes_FromStringAndSize(address, (Py_ssize_t)length)));
}

FORT_EXPORT int fort_py_write_buffer(PyObject *object, void *address, int64_t length)
{
    Py_buffer buffer;
    if (!address || length < 0) return 0;
    ENTER;
    Py_ssize_t size = view(object, &buffer);
    if (size < 0) LEAVE(0);
    memcpy(address, buffer.buf, (size_t)(size < length ? size : length));
    PyBuffer_Release(&buffer);
    LEAVE(size <= length);
}

FORT_EXPORT int fort_py_valid(PyObject *object) { return object != NULL; }

FORT_EXPORT int fort_py_close(PyObject *object)
{
    if (!object) return 0;
    ENTER;
    Py_DECREF(object);
    LEAVE(1);
}

FORT_EXPORT int32_t fort_py_error_size(void) { return (int32_t)strlen(fort_error_text); }

FORT_EXPORT int32_t fort_py_error_byte(int32_t index) { return fort_error_byte_at(index); }

FORT_EXPORT void *fort_py_error_text(void) { return fort_text(fort_error_text); }
