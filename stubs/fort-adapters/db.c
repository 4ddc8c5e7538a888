/* Stands in for libfort_db, the native adapter library behind Базовая.Данные (RegisterDatabaseLibrary):
 * SQLite through libsqlite3, ОткрытьODBC through unixODBC. The contract is in fort_adapter.h.
 * Parameters are numbered from 1 (as «?1» in SQL), columns from 0. Шаг answers 1 for a row, 0 when
 * done, -1 on an error. ТипЯчейки answers 1 integer, 2 real, 3 text, 4 bytes, 5 null (SQLite's codes).
 * Integer and real readers answer their third argument for a null cell or a column out of range. */
#include "fort_adapter.h"
#include <sqlite3.h>
#include <sql.h>
#include <sqlext.h>

enum { LITE = 1, ODBC = 2, PARAMETERS = 64 };

typedef struct { int kind; sqlite3 *lite; SQLHENV env; SQLHDBC dbc; } database;
typedef struct { int type; SQLLEN length; unsigned char *bytes; } cell;
typedef struct { SQLLEN indicator; int64_t integer; double real; char *bytes; } parameter;
typedef struct {
    database *db; sqlite3_stmt *lite; SQLHSTMT stmt; int executed; SQLSMALLINT columns;
    int *types; cell *row; parameter parameters[PARAMETERS];
} query;
typedef struct { int32_t size; unsigned char bytes[]; } buffer;

static void lite_error(sqlite3 *lite)
{
    fort_fail(lite ? sqlite3_errcode(lite) : SQLITE_NOMEM, lite ? sqlite3_errmsg(lite) : "out of memory");
}

static void odbc_error(SQLSMALLINT type, SQLHANDLE handle)
{
    SQLCHAR state[6], text[1024];
    SQLINTEGER native = 0;
    SQLSMALLINT length;
    if (SQL_SUCCEEDED(SQLGetDiagRec(type, handle, 1, state, &native, text, sizeof text, &length)))
        fort_fail(native ? native : -1, (char *)text);
    else
        fort_fail(-1, "ODBC error");
}

FORT_EXPORT void *fort_db_sqlite(const char *path)
{
    database *db = calloc(1, sizeof *db);
    if (!db) return NULL;
    db->kind = LITE;
    if (sqlite3_open_v2(path, &db->lite, SQLITE_OPEN_READWRITE | SQLITE_OPEN_CREATE, NULL) != SQLITE_OK) {
        lite_error(db->lite);
        sqlite3_close(db->lite);
        free(db);
        return NULL;
    }
    fort_clear();
    return db;
}

FORT_EXPORT void *fort_db_odbc(const char *connection)
{
    database *db = calloc(1, sizeof *db);
    if (!db) return NULL;
    db->kind = ODBC;
    SQLAllocHandle(SQL_HANDLE_ENV, SQL_NULL_HANDLE, &db->env);
    SQLSetEnvAttr(db->env, SQL_ATTR_ODBC_VERSION, (SQLPOINTER)SQL_OV_ODBC3, 0);
    SQLAllocHandle(SQL_HANDLE_DBC, db->env, &db->dbc);
    if (!SQL_SUCCEEDED(SQLDriverConnect(db->dbc, NULL, (SQLCHAR *)connection, SQL_NTS, NULL, 0, NULL, SQL_DRIVER_NOPROMPT))) {
        odbc_error(SQL_HANDLE_DBC, db->dbc);
        SQLFreeHandle(SQL_HANDLE_DBC, db->dbc);
        SQLFreeHandle(SQL_HANDLE_ENV, db->env);
        free(db);
        return NULL;
    }
    fort_clear();
    return db;
}

FORT_EXPORT int fort_db_valid(database *db) { return db != NULL; }

FORT_EXPORT int fort_db_close(database *db)
{
    if (!db) return 0;
    if (db->kind == LITE) {
        sqlite3_close_v2(db->lite);
    } else {
        SQLDisconnect(db->dbc);
        SQLFreeHandle(SQL_HANDLE_DBC, db->dbc);
        SQLFreeHandle(SQL_HANDLE_ENV, db->env);
    }
    free(db);
    return 1;
}

FORT_EXPORT void *fort_db_prepare(database *db, const char *sql)
{
    if (!db) return NULL;
    query *q = calloc(1, sizeof *q);
    if (!q) return NULL;
    q->db = db;
    if (db->kind == LITE) {
        if (sqlite3_prepare_v2(db->lite, sql, -1, &q->lite, NULL) != SQLITE_OK || !q->lite) {
            lite_error(db->lite);
            sqlite3_finalize(q->lite);
            free(q);
            return NULL;
        }
    } else {
        SQLAllocHandle(SQL_HANDLE_STMT, db->dbc, &q->stmt);
        if (!SQL_SUCCEEDED(SQLPrepare(q->stmt, (SQLCHAR *)sql, SQL_NTS))) {
            odbc_error(SQL_HANDLE_STMT, q->stmt);
            SQLFreeHandle(SQL_HANDLE_STMT, q->stmt);
            free(q);
            return NULL;
        }
    }
    fort_clear();
    return q;
}

FORT_EXPORT int fort_db_query_valid(query *q) { return q != NULL; }

static void forget_row(query *q)
{
    for (int i = 0; q->row && i < q->columns; i++) free(q->row[i].bytes);
    free(q->row);
    q->row = NULL;
}

FORT_EXPORT int fort_db_query_reset(query *q)
{
    if (!q) return 0;
    if (q->lite) return sqlite3_reset(q->lite) == SQLITE_OK;
    forget_row(q);
    SQLFreeStmt(q->stmt, SQL_CLOSE);
    q->executed = 0;
    return 1;
}

FORT_EXPORT int fort_db_query_close(query *q)
{
    if (!q) return 0;
    if (q->lite) {
        sqlite3_finalize(q->lite);
    } else {
        forget_row(q);
        SQLFreeHandle(SQL_HANDLE_STMT, q->stmt);
        for (int i = 0; i < PARAMETERS; i++) free(q->parameters[i].bytes);
        free(q->types);
    }
    free(q);
    return 1;
}

/* Binds an ODBC parameter from the query's own storage, which lives as long as the query. */
static int odbc_bind(query *q, int32_t index, SQLSMALLINT c, SQLSMALLINT sql, void *value, SQLLEN length)
{
    parameter *p = &q->parameters[index - 1];
    p->indicator = length;
    if (SQL_SUCCEEDED(SQLBindParameter(q->stmt, (SQLUSMALLINT)index, SQL_PARAM_INPUT, c, sql,
                                       length > 0 ? (SQLULEN)length : 1, 0, value, length > 0 ? length : 0, &p->indicator)))
        return 1;
    odbc_error(SQL_HANDLE_STMT, q->stmt);
    return 0;
}

static int lite_bound(query *q, int status)
{
    if (status == SQLITE_OK) return 1;
    lite_error(q->db->lite);
    return 0;
}

static int bad_index(query *q, int32_t index)
{
    if (q && index >= 1 && index <= PARAMETERS) return 0;
    fort_fail(-1, "parameter index out of range");
    return 1;
}

FORT_EXPORT int fort_db_bind_integer(query *q, int32_t index, int64_t value)
{
    if (bad_index(q, index)) return 0;
    if (q->lite) return lite_bound(q, sqlite3_bind_int64(q->lite, index, value));
    q->parameters[index - 1].integer = value;
    return odbc_bind(q, index, SQL_C_SBIGINT, SQL_BIGINT, &q->parameters[index - 1].integer, 0);
}

FORT_EXPORT int fort_db_bind_real(query *q, int32_t index, int64_t bits)
{
    double value;
    memcpy(&value, &bits, sizeof value);
    if (bad_index(q, index)) return 0;
    if (q->lite) return lite_bound(q, sqlite3_bind_double(q->lite, index, value));
    q->parameters[index - 1].real = value;
    return odbc_bind(q, index, SQL_C_DOUBLE, SQL_DOUBLE, &q->parameters[index - 1].real, 0);
}

static int bind_bytes(query *q, int32_t index, const void *bytes, size_t length, int text)
{
    if (bad_index(q, index)) return 0;
    if (q->lite)
        return lite_bound(q, text ? sqlite3_bind_text(q->lite, index, bytes, (int)length, SQLITE_TRANSIENT)
                                  : sqlite3_bind_blob(q->lite, index, bytes, (int)length, SQLITE_TRANSIENT));
    parameter *p = &q->parameters[index - 1];
    free(p->bytes);
    p->bytes = malloc(length + 1);
    if (!p->bytes) return 0;
    memcpy(p->bytes, bytes, length);
    p->bytes[length] = 0;
    return odbc_bind(q, index, text ? SQL_C_CHAR : SQL_C_BINARY, text ? SQL_VARCHAR : SQL_VARBINARY, p->bytes, (SQLLEN)length);
}

FORT_EXPORT int fort_db_bind_text(query *q, int32_t index, const char *text)
{
    return bind_bytes(q, index, text, strlen(text), 1);
}

FORT_EXPORT int fort_db_bind_date(query *q, int32_t index, const char *text)
{
    return bind_bytes(q, index, text, strlen(text), 1);
}

FORT_EXPORT int fort_db_bind_blob(query *q, int32_t index, buffer *bytes)
{
    if (!bytes) return 0;
    return bind_bytes(q, index, bytes->bytes, (size_t)bytes->size, 0);
}

FORT_EXPORT int fort_db_bind_null(query *q, int32_t index)
{
    if (bad_index(q, index)) return 0;
    if (q->lite) return lite_bound(q, sqlite3_bind_null(q->lite, index));
    return odbc_bind(q, index, SQL_C_CHAR, SQL_VARCHAR, NULL, SQL_NULL_DATA);
}

static int odbc_type(SQLSMALLINT type)
{
    switch (type) {
    case SQL_INTEGER: case SQL_SMALLINT: case SQL_TINYINT: case SQL_BIGINT: case SQL_BIT: return SQLITE_INTEGER;
    case SQL_REAL: case SQL_FLOAT: case SQL_DOUBLE: case SQL_NUMERIC: case SQL_DECIMAL: return SQLITE_FLOAT;
    case SQL_BINARY: case SQL_VARBINARY: case SQL_LONGVARBINARY: return SQLITE_BLOB;
    default: return SQLITE_TEXT;
    }
}

/* Reads the fetched ODBC row into the query: each cell's bytes, as text or, for binary columns, raw. */
static int odbc_read_row(query *q)
{
    q->row = calloc((size_t)q->columns, sizeof *q->row);
    if (!q->row) return 0;
    for (SQLSMALLINT i = 0; i < q->columns; i++) {
        cell *c = &q->row[i];
        SQLSMALLINT target = q->types[i] == SQLITE_BLOB ? SQL_C_BINARY : SQL_C_CHAR;
        size_t have = 0, room = 256;
        c->bytes = malloc(room);
        c->type = q->types[i];
        for (;;) {
            SQLLEN length = 0;
            SQLRETURN status = SQLGetData(q->stmt, (SQLUSMALLINT)(i + 1), target, c->bytes + have, (SQLLEN)(room - have), &length);
            if (status == SQL_NO_DATA) break;
            if (!SQL_SUCCEEDED(status)) { odbc_error(SQL_HANDLE_STMT, q->stmt); return 0; }
            if (length == SQL_NULL_DATA) { c->type = SQLITE_NULL; break; }
            if (status == SQL_SUCCESS) {
                have += (size_t)length;
                break;
            }
            /* Truncated: the part filled the room, less the terminator that text gets. */
            have = room - (target == SQL_C_CHAR ? 1 : 0);
            room *= 2;
            c->bytes = realloc(c->bytes, room);
        }
        c->bytes = realloc(c->bytes, have + 1);
        c->bytes[have] = 0;
        c->length = (SQLLEN)have;
    }
    return 1;
}

FORT_EXPORT int32_t fort_db_step(query *q)
{
    if (!q) return -1;
    if (q->lite) {
        int status = sqlite3_step(q->lite);
        if (status == SQLITE_ROW) return 1;
        if (status == SQLITE_DONE) return 0;
        lite_error(q->db->lite);
        return -1;
    }
    if (!q->executed) {
        SQLRETURN status = SQLExecute(q->stmt);
        if (!SQL_SUCCEEDED(status) && status != SQL_NO_DATA) { odbc_error(SQL_HANDLE_STMT, q->stmt); return -1; }
        q->executed = 1;
        SQLNumResultCols(q->stmt, &q->columns);
        free(q->types);
        q->types = calloc((size_t)q->columns + 1, sizeof *q->types);
        for (SQLSMALLINT i = 0; i < q->columns; i++) {
            SQLCHAR name[256];
            SQLSMALLINT nameLength, type, digits, nullable;
            SQLULEN size;
            SQLDescribeCol(q->stmt, (SQLUSMALLINT)(i + 1), name, sizeof name, &nameLength, &type, &size, &digits, &nullable);
            q->types[i] = odbc_type(type);
        }
    }
    forget_row(q);
    if (q->columns == 0) return 0;
    SQLRETURN status = SQLFetch(q->stmt);
    if (status == SQL_NO_DATA) return 0;
    if (!SQL_SUCCEEDED(status)) { odbc_error(SQL_HANDLE_STMT, q->stmt); return -1; }
    return odbc_read_row(q) ? 1 : -1;
}

FORT_EXPORT int32_t fort_db_columns(query *q)
{
    if (!q) return 0;
    if (q->lite) return sqlite3_column_count(q->lite);
    SQLSMALLINT columns = 0;
    SQLNumResultCols(q->stmt, &columns);
    return columns;
}

/* The current row's cell of an ODBC query, or NULL. */
static cell *odbc_cell(query *q, int32_t column)
{
    return q->row && column >= 0 && column < q->columns ? &q->row[column] : NULL;
}

static int lite_column(query *q, int32_t column)
{
    return column >= 0 && column < sqlite3_data_count(q->lite);
}

FORT_EXPORT int32_t fort_db_cell_type(query *q, int32_t column)
{
    if (!q) return 0;
    if (q->lite) return lite_column(q, column) ? sqlite3_column_type(q->lite, column) : 0;
    cell *c = odbc_cell(q, column);
    return c ? c->type : 0;
}

/* Whether the current row has a value (not null) in that column. */
static int filled(query *q, int32_t column)
{
    int type = fort_db_cell_type(q, column);
    return type != 0 && type != SQLITE_NULL;
}

FORT_EXPORT int64_t fort_db_integer(query *q, int32_t column, int64_t otherwise)
{
    if (!filled(q, column)) return otherwise;
    if (q->lite) return sqlite3_column_int64(q->lite, column);
    cell *c = odbc_cell(q, column);
    return c->type == SQLITE_FLOAT ? (int64_t)strtod((char *)c->bytes, NULL) : strtoll((char *)c->bytes, NULL, 10);
}

FORT_EXPORT int64_t fort_db_real(query *q, int32_t column, int64_t otherwise)
{
    if (!filled(q, column)) return otherwise;
    double value = q->lite ? sqlite3_column_double(q->lite, column) : strtod((char *)odbc_cell(q, column)->bytes, NULL);
    int64_t bits;
    memcpy(&bits, &value, sizeof bits);
    return bits;
}

/* The bytes of a cell (text or bytes) and their count; NULL for a null cell or no cell. */
static const unsigned char *cell_bytes(query *q, int32_t column, int32_t *length)
{
    *length = 0;
    if (!filled(q, column)) return NULL;
    if (q->lite) {
        const unsigned char *bytes = sqlite3_column_type(q->lite, column) == SQLITE_BLOB ? sqlite3_column_blob(q->lite, column) : sqlite3_column_text(q->lite, column);
        *length = sqlite3_column_bytes(q->lite, column);
        return bytes;
    }
    cell *c = odbc_cell(q, column);
    *length = (int32_t)c->length;
    return c->bytes;
}

FORT_EXPORT int32_t fort_db_cell_length(query *q, int32_t column)
{
    int32_t length;
    cell_bytes(q, column, &length);
    return length;
}

FORT_EXPORT int32_t fort_db_cell_byte(query *q, int32_t column, int32_t index)
{
    int32_t length;
    const unsigned char *bytes = cell_bytes(q, column, &length);
    return bytes && index >= 0 && index < length ? bytes[index] : -1;
}

static int lite_exec(database *db, const char *sql)
{
    if (sqlite3_exec(db->lite, sql, NULL, NULL, NULL) == SQLITE_OK) return 1;
    lite_error(db->lite);
    return 0;
}

static int odbc_done(database *db, SQLRETURN status)
{
    if (SQL_SUCCEEDED(status)) return 1;
    odbc_error(SQL_HANDLE_DBC, db->dbc);
    return 0;
}

FORT_EXPORT int fort_db_begin(database *db)
{
    if (!db) return 0;
    if (db->kind == LITE) return lite_exec(db, "BEGIN");
    return odbc_done(db, SQLSetConnectAttr(db->dbc, SQL_ATTR_AUTOCOMMIT, (SQLPOINTER)SQL_AUTOCOMMIT_OFF, 0));
}

static int end_transaction(database *db, SQLSMALLINT how, const char *sql)
{
    if (!db) return 0;
    if (db->kind == LITE) return lite_exec(db, sql);
    int ended = odbc_done(db, SQLEndTran(SQL_HANDLE_DBC, db->dbc, how));
    SQLSetConnectAttr(db->dbc, SQL_ATTR_AUTOCOMMIT, (SQLPOINTER)SQL_AUTOCOMMIT_ON, 0);
    return ended;
}

FORT_EXPORT int fort_db_commit(database *db) { return end_transaction(db, SQL_COMMIT, "COMMIT"); }

FORT_EXPORT int fort_db_rollback(database *db) { return end_transaction(db, SQL_ROLLBACK, "ROLLBACK"); }

FORT_EXPORT int32_t fort_db_error_code(void) { return fort_error_code; }

FORT_EXPORT int32_t fort_db_error_size(void) { return (int32_t)strlen(fort_error_text); }

FORT_EXPORT int32_t fort_db_error_byte(int32_t index) { return fort_error_byte_at(index); }

FORT_EXPORT void *fort_db_buffer_create(int32_t size)
{
    if (size < 0) return NULL;
    buffer *b = calloc(1, sizeof *b + (size_t)size);
    if (b) b->size = size;
    return b;
}

FORT_EXPORT int fort_db_buffer_write(buffer *b, int32_t index, int32_t value)
{
    if (!b || index < 0 || index >= b->size) return 0;
    b->bytes[index] = (unsigned char)value;
    return 1;
}

FORT_EXPORT int fort_db_buffer_close(buffer *b)
{
    if (!b) return 0;
    free(b);
    return 1;
}
