/* Stand-ins for the ФОРТ native adapter libraries (libfort_db, libfort_system, libfort_usb,
 * libfort_py, libfort_onnx): small working replacements written from the compiler's calls.
 *
 * The calling contract, as EmitNativeAdapterCall (002_Garlavik/src/FortCompiler.NativeAdapters.cs) lowers a call
 * to a member registered with RegisterAdapter:
 * - The call is a plain C call (System V AMD64 on linux64, Microsoft x64 on win64) of the function
 *   named in the registration, imported from libfort_<key>.so (fort_<key>.dll on win64). The image
 *   has no run path: the loader finds the library through LD_LIBRARY_PATH or its usual folders.
 * - число<32> is int32_t and число<64> is int64_t. булево crosses as a 32-bit int, 0 or 1, both as an
 *   argument and as a result (the lowering reads eax).
 * - строка arguments arrive as `const char *`: the NUL-terminated UTF-8 copy whose offset the string
 *   record keeps in its 32-bit field at +16 (StringAddress). Literals (EmitStrings) and the strings
 *   the runtime builds (number text, split pieces, dates) all carry that copy.
 * - A строка result is the address of a string record as EmitStrings writes it: 32-bit words
 *   {UTF-8 bytes with "\n", UTF-16 units with "\r\n", offset of the UTF-16 text, runes without the
 *   line ending, offset of the NUL-terminated UTF-8 copy, offset of the NUL-terminated UTF-16 copy},
 *   then the UTF-8 text with "\n" from +24, the UTF-16 text with "\r\n" at an even offset, then the two
 *   copies. fort_text below builds one; it is never freed, like the runtime's own strings.
 * - Handles (соединение_бд, запрос_бд, буфер_байтов, процесс, канал, тензор, модель, объект_python, …)
 *   are opaque pointers; 0 is the failure that the lowering's own checks (Готово, Действителен) see.
 *   адрес is a raw pointer.
 * - The date of Базовая.Данные.ЗадатьДату reaches fort_db_bind_date already formatted as text
 *   (FortCompiler.Values.cs formats it through ТекстКода, form 1).
 * - Error accessors without a handle (…_error_code, …_error_size, …_error_byte) report the
 *   library's last error, kept per thread by fort_fail below.
 */
#ifndef FORT_ADAPTER_H
#define FORT_ADAPTER_H

#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define FORT_EXPORT __attribute__((visibility("default")))

/* The last error of the library that includes this header. */
static __thread int32_t fort_error_code;
static __thread char fort_error_text[1024];

static inline void fort_fail(int32_t code, const char *text)
{
    fort_error_code = code;
    snprintf(fort_error_text, sizeof fort_error_text, "%s", text ? text : "");
}

static inline void fort_clear(void)
{
    fort_fail(0, "");
}

static inline int32_t fort_error_byte_at(int32_t index)
{
    return index >= 0 && (size_t)index < strlen(fort_error_text) ? (unsigned char)fort_error_text[index] : -1;
}

/* A string record of the UTF-8 text, laid out as EmitStrings lays out a literal. */
static inline void *fort_text(const char *text)
{
    size_t bytes = strlen(text), units = 0, runes = 0;
    uint16_t *utf16 = malloc((bytes + 3) * sizeof *utf16);
    if (!utf16) return NULL;
    for (const unsigned char *p = (const unsigned char *)text; *p;) {
        uint32_t c = *p++;
        int more = c >= 0xf0 ? 3 : c >= 0xe0 ? 2 : c >= 0xc0 ? 1 : 0;
        c &= more == 3 ? 0x07 : more == 2 ? 0x0f : more == 1 ? 0x1f : 0x7f;
        while (more-- > 0 && (*p & 0xc0) == 0x80) c = c << 6 | (*p++ & 0x3f);
        if (c >= 0x10000) {
            utf16[units++] = (uint16_t)(0xd800 + ((c - 0x10000) >> 10));
            utf16[units++] = (uint16_t)(0xdc00 + ((c - 0x10000) & 0x3ff));
        } else {
            utf16[units++] = (uint16_t)c;
        }
        runes++;
    }
    size_t utf16At = (24 + bytes + 1 + 1) & ~(size_t)1;
    size_t utf16CopyAt = utf16At + (units + 2) * 2;
    size_t utf8CopyAt = utf16CopyAt + (units + 1) * 2;
    uint8_t *record = calloc(1, utf8CopyAt + bytes + 1);
    if (!record) { free(utf16); return NULL; }
    uint32_t header[6] = { (uint32_t)bytes + 1, (uint32_t)units + 2, (uint32_t)utf16At, (uint32_t)runes,
                           (uint32_t)utf8CopyAt, (uint32_t)utf16CopyAt };
    memcpy(record, header, sizeof header);
    memcpy(record + 24, text, bytes);
    record[24 + bytes] = '\n';
    memcpy(record + utf16At, utf16, units * 2);
    memcpy(record + utf16At + units * 2, (uint16_t[]){ '\r', '\n' }, 4);
    memcpy(record + utf16CopyAt, utf16, units * 2);
    memcpy(record + utf8CopyAt, text, bytes);
    free(utf16);
    return record;
}

#endif
