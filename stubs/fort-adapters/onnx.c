/* Stands in for libfort_onnx, the native adapter library behind Базовая.ИИ.Тензоры and Базовая.ИИ.ONNX
 * (RegisterModelLibrary), on the ONNX Runtime C API from the NuGet package Microsoft.ML.OnnxRuntime. The
 * contract is in fort_adapter.h.
 * - Element types are ONNX's (1 float, 2 uint8, 3 int8, 4 uint16, 5 int16, 6 int32, 7 int64, 9 bool,
 *   11 double, 12 uint32, 13 uint64). Тензоры.Создать(тип, форма, начальное) takes the shape as text of
 *   dimensions ("2,3"; "" for a scalar) and the value every element starts with.
 * - Elements are addressed by their index in row-major order; integers convert to and from the element
 *   type, and ПрочитатьЦелое answers its third argument for an index out of range.
 * - ONNX.Открыть(путь, потоки) opens a model file with that many threads per operator (0: the runtime's
 *   choice); Выполнить feeds one named input and answers the named output as a new tensor.
 * - The error accessors report the last failure's text. */
#include "fort_adapter.h"
#include <onnxruntime_c_api.h>

typedef struct { OrtValue *value; int type; size_t rank; int64_t count; int64_t dims[16]; void *data; } tensor;
typedef struct { OrtSession *session; } model;

static const OrtApi *ort;
static OrtEnv *environment;

static int fine(OrtStatus *status)
{
    if (!status) return 1;
    fort_fail(ort->GetErrorCode(status), ort->GetErrorMessage(status));
    ort->ReleaseStatus(status);
    return 0;
}

static int ready(void)
{
    if (!ort) ort = OrtGetApiBase()->GetApi(ORT_API_VERSION);
    if (!ort) { fort_fail(-1, "ONNX Runtime does not offer this API version"); return 0; }
    return environment || fine(ort->CreateEnv(ORT_LOGGING_LEVEL_WARNING, "fort", &environment));
}

/* Wraps an OrtValue, reading its type, shape and data. */
static tensor *wrap(OrtValue *value)
{
    OrtTensorTypeAndShapeInfo *info = NULL;
    tensor *t = calloc(1, sizeof *t);
    enum ONNXTensorElementDataType type;
    size_t count;
    if (!t || !fine(ort->GetTensorTypeAndShape(value, &info)) || !fine(ort->GetTensorElementType(info, &type))
        || !fine(ort->GetDimensionsCount(info, &t->rank)) || t->rank > 16
        || !fine(ort->GetDimensions(info, t->dims, t->rank)) || !fine(ort->GetTensorShapeElementCount(info, &count))
        || !fine(ort->GetTensorMutableData(value, &t->data))) {
        if (info) ort->ReleaseTensorTypeAndShapeInfo(info);
        ort->ReleaseValue(value);
        free(t);
        return NULL;
    }
    ort->ReleaseTensorTypeAndShapeInfo(info);
    t->value = value;
    t->type = (int)type;
    t->count = (int64_t)count;
    return t;
}

static int write_element(tensor *t, int64_t index, int64_t value)
{
    void *at = t->data;
    switch (t->type) {
    case 1: ((float *)at)[index] = (float)value; return 1;
    case 2: case 9: ((uint8_t *)at)[index] = (uint8_t)value; return 1;
    case 3: ((int8_t *)at)[index] = (int8_t)value; return 1;
    case 4: ((uint16_t *)at)[index] = (uint16_t)value; return 1;
    case 5: ((int16_t *)at)[index] = (int16_t)value; return 1;
    case 6: ((int32_t *)at)[index] = (int32_t)value; return 1;
    case 7: ((int64_t *)at)[index] = value; return 1;
    case 11: ((double *)at)[index] = (double)value; return 1;
    case 12: ((uint32_t *)at)[index] = (uint32_t)value; return 1;
    case 13: ((uint64_t *)at)[index] = (uint64_t)value; return 1;
    default: fort_fail(-1, "unsupported element type"); return 0;
    }
}

FORT_EXPORT void *fort_tensor_create(int32_t type, const char *shape, int32_t initial)
{
    int64_t dims[16];
    size_t rank = 0;
    OrtAllocator *allocator;
    OrtValue *value = NULL;
    if (!ready()) return NULL;
    for (const char *p = shape; *p;) {
        char *end;
        long long dimension = strtoll(p, &end, 10);
        if (end == p || dimension < 0 || rank == 16) { fort_fail(-1, "bad shape text"); return NULL; }
        dims[rank++] = dimension;
        p = end;
        while (*p == ',' || *p == ' ') p++;
    }
    if (!fine(ort->GetAllocatorWithDefaultOptions(&allocator))
        || !fine(ort->CreateTensorAsOrtValue(allocator, dims, rank, (enum ONNXTensorElementDataType)type, &value)))
        return NULL;
    tensor *t = wrap(value);
    for (int64_t i = 0; t && i < t->count; i++)
        if (!write_element(t, i, initial)) { ort->ReleaseValue(t->value); free(t); return NULL; }
    return t;
}

FORT_EXPORT int fort_tensor_valid(tensor *t) { return t != NULL; }

FORT_EXPORT int fort_tensor_set_integer(tensor *t, int64_t index, int64_t value)
{
    return t && index >= 0 && index < t->count && write_element(t, index, value);
}

FORT_EXPORT int64_t fort_tensor_get_integer(tensor *t, int64_t index, int64_t otherwise)
{
    if (!t || index < 0 || index >= t->count) return otherwise;
    void *at = t->data;
    switch (t->type) {
    case 1: return (int64_t)((float *)at)[index];
    case 2: case 9: return ((uint8_t *)at)[index];
    case 3: return ((int8_t *)at)[index];
    case 4: return ((uint16_t *)at)[index];
    case 5: return ((int16_t *)at)[index];
    case 6: return ((int32_t *)at)[index];
    case 7: return ((int64_t *)at)[index];
    case 11: return (int64_t)((double *)at)[index];
    case 12: return ((uint32_t *)at)[index];
    case 13: return (int64_t)((uint64_t *)at)[index];
    default: return otherwise;
    }
}

FORT_EXPORT int32_t fort_tensor_rank(tensor *t) { return t ? (int32_t)t->rank : -1; }

FORT_EXPORT int64_t fort_tensor_dimension(tensor *t, int32_t axis)
{
    return t && axis >= 0 && (size_t)axis < t->rank ? t->dims[axis] : -1;
}

FORT_EXPORT int32_t fort_tensor_type(tensor *t) { return t ? t->type : 0; }

FORT_EXPORT void *fort_tensor_data(tensor *t) { return t ? t->data : NULL; }

FORT_EXPORT int fort_tensor_close(tensor *t)
{
    if (!t) return 0;
    ort->ReleaseValue(t->value);
    free(t);
    return 1;
}

FORT_EXPORT void *fort_model_open(const char *path, int32_t threads)
{
    OrtSessionOptions *options = NULL;
    model *m = calloc(1, sizeof *m);
    if (!m || !ready() || !fine(ort->CreateSessionOptions(&options))
        || (threads > 0 && !fine(ort->SetIntraOpNumThreads(options, threads)))
        || !fine(ort->CreateSession(environment, path, options, &m->session))) {
        if (options) ort->ReleaseSessionOptions(options);
        free(m);
        return NULL;
    }
    ort->ReleaseSessionOptions(options);
    return m;
}

FORT_EXPORT int fort_model_valid(model *m) { return m != NULL; }

FORT_EXPORT void *fort_model_run(model *m, const char *input, tensor *t, const char *output)
{
    OrtValue *result = NULL;
    if (!m || !t) { fort_fail(-1, "no model or no tensor"); return NULL; }
    const OrtValue *inputs[] = { t->value };
    if (!fine(ort->Run(m->session, NULL, &input, inputs, 1, &output, 1, &result))) return NULL;
    return wrap(result);
}

FORT_EXPORT int fort_model_close(model *m)
{
    if (!m) return 0;
    ort->ReleaseSession(m->session);
    free(m);
    return 1;
}

FORT_EXPORT int32_t fort_onnx_error_size(void) { return (int32_t)strlen(fort_error_text); }

FORT_EXPORT int32_t fort_onnx_error_byte(int32_t index) { return fort_error_byte_at(index); }
