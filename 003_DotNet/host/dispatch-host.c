// Пример внешней программы для NativeEntry.Dispatch: загружает Garlavik.DotNet из каталога
// bundle через hostfxr, отправляет по строке запроса со стандартного ввода и печатает ответы.
// Сборка: cc dispatch-host.c -I<nethost> <nethost>/libnethost.a -lstdc++ -ldl -o dispatch-host
#include <dlfcn.h>
#include <stdio.h>
#include <string.h>
#include <nethost.h>
#include <hostfxr.h>
#include <coreclr_delegates.h>

typedef unsigned char *(*dispatch_fn)(const unsigned char *request, int length, int *responseLength);
typedef void (*free_fn)(unsigned char *buffer);

int main(int argc, char **argv)
{
    if (argc != 2) { fprintf(stderr, "Использование: dispatch-host <каталог bundle> < запросы\n"); return 2; }
    char path[4096], config[4096], assembly[4096];
    size_t size = sizeof path;
    if (get_hostfxr_path(path, &size, NULL) != 0) { fprintf(stderr, "hostfxr не найден.\n"); return 1; }
    void *library = dlopen(path, RTLD_NOW | RTLD_LOCAL);
    if (!library) { fprintf(stderr, "%s\n", dlerror()); return 1; }
    hostfxr_initialize_for_runtime_config_fn initialize = (hostfxr_initialize_for_runtime_config_fn)dlsym(library, "hostfxr_initialize_for_runtime_config");
    hostfxr_get_runtime_delegate_fn get_delegate = (hostfxr_get_runtime_delegate_fn)dlsym(library, "hostfxr_get_runtime_delegate");
    hostfxr_close_fn close = (hostfxr_close_fn)dlsym(library, "hostfxr_close");
    snprintf(config, sizeof config, "%s/Garlavik.DotNet.runtimeconfig.json", argv[1]);
    snprintf(assembly, sizeof assembly, "%s/Garlavik.DotNet.dll", argv[1]);
    hostfxr_handle host = NULL;
    load_assembly_and_get_function_pointer_fn load = NULL;
    if (initialize(config, NULL, &host) != 0 || !host
        || get_delegate(host, hdt_load_assembly_and_get_function_pointer, (void **)&load) != 0)
    { fprintf(stderr, "Не удалось запустить .NET для «%s».\n", config); return 1; }
    close(host);
    dispatch_fn dispatch = NULL;
    free_fn release = NULL;
    if (load(assembly, "Garlavik.DotNet.NativeEntry, Garlavik.DotNet", "Dispatch", UNMANAGEDCALLERSONLY_METHOD, NULL, (void **)&dispatch) != 0
        || load(assembly, "Garlavik.DotNet.NativeEntry, Garlavik.DotNet", "FreeResponse", UNMANAGEDCALLERSONLY_METHOD, NULL, (void **)&release) != 0)
    { fprintf(stderr, "В «%s» нет Dispatch и FreeResponse.\n", assembly); return 1; }
    char line[65536];
    while (fgets(line, sizeof line, stdin))
    {
        int length = (int)strcspn(line, "\r\n"), responseLength = 0;
        if (length == 0) continue;
        unsigned char *reply = dispatch((const unsigned char *)line, length, &responseLength);
        printf("%.*s\n", responseLength, reply ? (const char *)reply : "");
        fflush(stdout);
        release(reply);
    }
    return 0;
}
