/* Stands in for libfort_system, the native adapter library behind Базовая.ОС, Базовая.Процессы, the
 * process parts of Базовая.Потоки and Базовая.Порты (RegisterSystemLibrary), on POSIX. The contract is
 * in fort_adapter.h.
 * - Процессы: Создать names the executable (looked up in PATH like a shell), Аргумент adds arguments, the
 *   standard streams 0, 1 and 2 go to a file (ФайлПроцесса) or a channel (КаналПроцесса) before Запустить.
 *   Ждать answers 1 once the process has ended, 0 when the wait in milliseconds ran out (negative: no
 *   limit), -1 on an error; КодЗавершения answers the exit code (128 + the signal for a killed process),
 *   or its second argument while the process runs.
 * - Channels are pipes: ИзКанала answers a byte or -1 at the end; ВКанал into a channel whose child has ended
 *   fails with EPIPE (32) instead of a SIGPIPE.
 * - Порты: speed in bits per second, 5 to 8 data bits, parity 0 none, 1 odd, 2 even, 1 or 2 stop bits,
 *   and a read timeout in milliseconds (ПрочитатьБайт answers -1 when it runs out). Список lists the
 *   machine's serial devices: the ttys that the kernel gives a device (/sys/class/tty/<name>/device).
 * - The error accessors report the last failure: errno and its text. */
#define _GNU_SOURCE
#include "fort_adapter.h"
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <signal.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <termios.h>
#include <time.h>
#include <unistd.h>

typedef struct { int fds[2]; } channel;
typedef struct {
    char **argv; int argc; int streams[3]; channel *channels[3];
    pid_t pid; int status; int ended;
} process;
typedef struct { int fd; int timeout; } port;
typedef struct { char **names; int32_t count; } port_list;

static int failed(void)
{
    fort_fail(errno, strerror(errno));
    return 0;
}

FORT_EXPORT int32_t fort_system_cores(void) { return (int32_t)sysconf(_SC_NPROCESSORS_ONLN); }

FORT_EXPORT int64_t fort_system_memory(void) { return (int64_t)sysconf(_SC_PHYS_PAGES) * sysconf(_SC_PAGESIZE); }

FORT_EXPORT int32_t fort_system_error_code(void) { return fort_error_code; }

FORT_EXPORT int32_t fort_system_error_size(void) { return (int32_t)strlen(fort_error_text); }

FORT_EXPORT int32_t fort_system_error_byte(int32_t index) { return fort_error_byte_at(index); }

FORT_EXPORT int fort_process_argument(process *p, const char *argument)
{
    if (!p || p->pid) return 0;
    char **argv = realloc(p->argv, (size_t)(p->argc + 2) * sizeof *argv);
    if (!argv) return failed();
    p->argv = argv;
    p->argv[p->argc++] = strdup(argument);
    p->argv[p->argc] = NULL;
    return 1;
}

FORT_EXPORT void *fort_process_create(const char *executable)
{
    process *p = calloc(1, sizeof *p);
    if (!p) return NULL;
    p->streams[0] = p->streams[1] = p->streams[2] = -1;
    fort_process_argument(p, executable);
    return p;
}

FORT_EXPORT int fort_process_valid(process *p) { return p != NULL; }

FORT_EXPORT int fort_process_file(process *p, int32_t stream, const char *path)
{
    if (!p || p->pid || stream < 0 || stream > 2) return 0;
    int fd = open(path, stream == 0 ? O_RDONLY | O_CLOEXEC : O_WRONLY | O_CREAT | O_TRUNC | O_CLOEXEC, 0644);
    if (fd < 0) return failed();
    if (p->streams[stream] >= 0 && !p->channels[stream]) close(p->streams[stream]);
    p->streams[stream] = fd;
    p->channels[stream] = NULL;
    return 1;
}

FORT_EXPORT int fort_process_channel(process *p, int32_t stream, channel *c)
{
    if (!p || !c || p->pid || stream < 0 || stream > 2) return 0;
    if (p->streams[stream] >= 0 && !p->channels[stream]) close(p->streams[stream]);
    /* The child reads its input from the channel's read end and writes its output into the write end. */
    p->streams[stream] = c->fds[stream == 0 ? 0 : 1];
    p->channels[stream] = c;
    return 1;
}

FORT_EXPORT int fort_process_start(process *p)
{
    if (!p || p->pid) return 0;
    /* The child reports a failed exec through this pipe, which closes unread on success. */
    int report[2];
    if (pipe2(report, O_CLOEXEC) < 0) return failed();
    pid_t pid = fork();
    if (pid < 0) { close(report[0]); close(report[1]); return failed(); }
    if (pid == 0) {
        for (int i = 0; i < 3; i++)
            if (p->streams[i] >= 0) dup2(p->streams[i], i);
        execvp(p->argv[0], p->argv);
        int error = errno;
        (void)!write(report[1], &error, sizeof error);
        _exit(127);
    }
    close(report[1]);
    int error = 0;
    ssize_t got = read(report[0], &error, sizeof error);
    close(report[0]);
    p->pid = pid;
    /* The parent keeps only its own ends: a channel's other end now belongs to the child. */
    for (int i = 0; i < 3; i++) {
        channel *c = p->channels[i];
        if (c && c->fds[i == 0 ? 0 : 1] >= 0) { close(c->fds[i == 0 ? 0 : 1]); c->fds[i == 0 ? 0 : 1] = -1; }
        else if (!c && p->streams[i] >= 0) close(p->streams[i]);
        p->streams[i] = -1;
    }
    if (got == (ssize_t)sizeof error) {
        waitpid(pid, &p->status, 0);
        p->ended = 1;
        errno = error;
        return failed();
    }
    return 1;
}

static int reap(process *p, int options)
{
    if (p->ended) return 1;
    pid_t done = waitpid(p->pid, &p->status, options);
    if (done == p->pid) p->ended = 1;
    return done < 0 ? -1 : p->ended;
}

FORT_EXPORT int32_t fort_process_wait(process *p, int32_t milliseconds)
{
    if (!p || !p->pid) return -1;
    if (milliseconds < 0) return reap(p, 0);
    struct timespec start, now, pause = { 0, 1000000 };
    clock_gettime(CLOCK_MONOTONIC, &start);
    for (;;) {
        int ended = reap(p, WNOHANG);
        if (ended != 0) return ended;
        clock_gettime(CLOCK_MONOTONIC, &now);
        if ((now.tv_sec - start.tv_sec) * 1000 + (now.tv_nsec - start.tv_nsec) / 1000000 >= milliseconds) return 0;
        nanosleep(&pause, NULL);
    }
}

FORT_EXPORT int32_t fort_process_code(process *p, int32_t otherwise)
{
    if (!p || !p->pid || reap(p, WNOHANG) != 1) return otherwise;
    return WIFEXITED(p->status) ? WEXITSTATUS(p->status) : 128 + WTERMSIG(p->status);
}

FORT_EXPORT int fort_process_terminate(process *p)
{
    if (!p || !p->pid || p->ended) return 0;
    return kill(p->pid, SIGKILL) == 0 ? 1 : failed();
}

FORT_EXPORT int fort_process_close(process *p)
{
    if (!p) return 0;
    if (p->pid) reap(p, WNOHANG);
    for (int i = 0; i < 3; i++)
        if (p->streams[i] >= 0 && !p->channels[i]) close(p->streams[i]);
    for (int i = 0; i < p->argc; i++) free(p->argv[i]);
    free(p->argv);
    free(p);
    return 1;
}

FORT_EXPORT void *fort_channel_create(void)
{
    channel *c = malloc(sizeof *c);
    if (!c) return NULL;
    if (pipe2(c->fds, O_CLOEXEC) < 0) { free(c); failed(); return NULL; }
    return c;
}

FORT_EXPORT int32_t fort_channel_read(channel *c)
{
    unsigned char byte;
    return c && c->fds[0] >= 0 && read(c->fds[0], &byte, 1) == 1 ? byte : -1;
}

FORT_EXPORT int fort_channel_write(channel *c, int32_t value)
{
    unsigned char byte = (unsigned char)value;
    if (!c || c->fds[1] < 0) return 0;
    /* A channel whose child has ended has no reader: SIGPIPE is held back for this write and taken off, so the
     * write fails with EPIPE and the program goes on. */
    sigset_t pipe, kept;
    sigemptyset(&pipe);
    sigaddset(&pipe, SIGPIPE);
    pthread_sigmask(SIG_BLOCK, &pipe, &kept);
    ssize_t written = write(c->fds[1], &byte, 1);
    int error = errno;
    if (written < 0 && error == EPIPE) sigtimedwait(&pipe, NULL, &(struct timespec){ 0, 0 });
    pthread_sigmask(SIG_SETMASK, &kept, NULL);
    errno = error;
    return written == 1 ? 1 : failed();
}

FORT_EXPORT int fort_channel_eof(channel *c)
{
    if (!c || c->fds[1] < 0) return 0;
    close(c->fds[1]);
    c->fds[1] = -1;
    return 1;
}

FORT_EXPORT int fort_channel_close(channel *c)
{
    if (!c) return 0;
    for (int i = 0; i < 2; i++)
        if (c->fds[i] >= 0) close(c->fds[i]);
    free(c);
    return 1;
}

static speed_t speed_of(int32_t bits)
{
    static const struct { int32_t bits; speed_t speed; } speeds[] = {
        { 1200, B1200 }, { 2400, B2400 }, { 4800, B4800 }, { 9600, B9600 }, { 19200, B19200 }, { 38400, B38400 },
        { 57600, B57600 }, { 115200, B115200 }, { 230400, B230400 }, { 460800, B460800 }, { 921600, B921600 } };
    for (size_t i = 0; i < sizeof speeds / sizeof *speeds; i++)
        if (speeds[i].bits == bits) return speeds[i].speed;
    return 0;
}

FORT_EXPORT void *fort_port_open(const char *path, int32_t speed, int32_t data_bits, int32_t parity, int32_t stop_bits, int32_t timeout)
{
    speed_t baud = speed_of(speed);
    if (!baud || data_bits < 5 || data_bits > 8 || parity < 0 || parity > 2 || stop_bits < 1 || stop_bits > 2) {
        fort_fail(EINVAL, "unsupported port settings");
        return NULL;
    }
    int fd = open(path, O_RDWR | O_NOCTTY | O_CLOEXEC);
    struct termios settings;
    if (fd < 0 || tcgetattr(fd, &settings) < 0) {
        failed();
        if (fd >= 0) close(fd);
        return NULL;
    }
    cfmakeraw(&settings);
    cfsetispeed(&settings, baud);
    cfsetospeed(&settings, baud);
    static const tcflag_t sizes[] = { CS5, CS6, CS7, CS8 };
    settings.c_cflag = (settings.c_cflag & ~(tcflag_t)(CSIZE | PARENB | PARODD | CSTOPB)) | sizes[data_bits - 5] | CLOCAL | CREAD;
    if (parity) settings.c_cflag |= PARENB | (parity == 1 ? PARODD : 0);
    if (stop_bits == 2) settings.c_cflag |= CSTOPB;
    settings.c_cc[VMIN] = 1;
    settings.c_cc[VTIME] = 0;
    port *p = malloc(sizeof *p);
    if (tcsetattr(fd, TCSANOW, &settings) < 0 || !p) {
        failed();
        close(fd);
        free(p);
        return NULL;
    }
    p->fd = fd;
    p->timeout = timeout;
    return p;
}

FORT_EXPORT int fort_port_valid(port *p) { return p != NULL; }

FORT_EXPORT int32_t fort_port_read(port *p)
{
    if (!p) return -1;
    struct pollfd ready = { p->fd, POLLIN, 0 };
    unsigned char byte;
    if (poll(&ready, 1, p->timeout) != 1) return -1;
    return read(p->fd, &byte, 1) == 1 ? byte : -1;
}

FORT_EXPORT int fort_port_write(port *p, int32_t value)
{
    unsigned char byte = (unsigned char)value;
    if (!p) return 0;
    return write(p->fd, &byte, 1) == 1 ? 1 : failed();
}

FORT_EXPORT int fort_port_close(port *p)
{
    if (!p) return 0;
    close(p->fd);
    free(p);
    return 1;
}

FORT_EXPORT void *fort_ports_list(void)
{
    port_list *list = calloc(1, sizeof *list);
    DIR *folder = opendir("/sys/class/tty");
    if (!list || !folder) { failed(); free(list); if (folder) closedir(folder); return NULL; }
    for (struct dirent *entry; (entry = readdir(folder));) {
        char device[512];
        struct stat info;
        snprintf(device, sizeof device, "/sys/class/tty/%s/device", entry->d_name);
        if (entry->d_name[0] == '.' || stat(device, &info) < 0) continue;
        char **names = realloc(list->names, (size_t)(list->count + 1) * sizeof *names);
        if (!names) break;
        list->names = names;
        if (asprintf(&list->names[list->count], "/dev/%s", entry->d_name) >= 0) list->count++;
    }
    closedir(folder);
    return list;
}

FORT_EXPORT int32_t fort_ports_count(port_list *list) { return list ? list->count : 0; }

static const char *port_name(port_list *list, int32_t index)
{
    return list && index >= 0 && index < list->count ? list->names[index] : NULL;
}

FORT_EXPORT int32_t fort_ports_name_size(port_list *list, int32_t index)
{
    const char *name = port_name(list, index);
    return name ? (int32_t)strlen(name) : -1;
}

FORT_EXPORT int32_t fort_ports_name_byte(port_list *list, int32_t index, int32_t at)
{
    const char *name = port_name(list, index);
    return name && at >= 0 && (size_t)at < strlen(name) ? (unsigned char)name[at] : -1;
}

FORT_EXPORT void *fort_ports_open_at(port_list *list, int32_t index, int32_t speed, int32_t data_bits, int32_t parity,
                                     int32_t stop_bits, int32_t timeout)
{
    const char *name = port_name(list, index);
    if (!name) { fort_fail(ENOENT, "no such port in the list"); return NULL; }
    return fort_port_open(name, speed, data_bits, parity, stop_bits, timeout);
}

FORT_EXPORT int fort_ports_list_close(port_list *list)
{
    if (!list) return 0;
    for (int32_t i = 0; i < list->count; i++) free(list->names[i]);
    free(list->names);
    free(list);
    return 1;
}
