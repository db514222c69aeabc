/* Stand-in for the Windows spooler (winspool.drv), which Linux does not have: the RAW document
 * calls that RawPrinter makes. Each document is handed to CUPS as one raw job under its title
 * (lp -d NAME -o raw -t TITLE); an unknown printer or a failed hand-over returns FALSE, as the
 * real calls do. Built as libwinspool.drv.so beside the sidecar's exe, where Mono looks for
 * "winspool.drv". */
#include <errno.h>
#include <spawn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;

typedef struct {
    WCHAR *pDocName;
    WCHAR *pOutputFile;
    WCHAR *pDatatype;
} DOC_INFO_1W;

typedef struct {
    char *name;
    char *title;
    char path[32];
    FILE *document;
} Printer;

extern char **environ;

/* UTF-16 to UTF-8; the caller frees the result. */
static char *utf8(const WCHAR *text)
{
    size_t length = 0;
    while (text && text[length]) length++;
    char *result = malloc(length * 3 + 1), *out = result;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) *out++ = (char)c;
        else if (c < 0x800) { *out++ = 0xC0 | c >> 6; *out++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *out++ = 0xE0 | c >> 12; *out++ = 0x80 | (c >> 6 & 0x3F); *out++ = 0x80 | (c & 0x3F); }
        else { *out++ = 0xF0 | c >> 18; *out++ = 0x80 | (c >> 12 & 0x3F); *out++ = 0x80 | (c >> 6 & 0x3F); *out++ = 0x80 | (c & 0x3F); }
    }
    *out = 0;
    return result;
}

/* Runs a CUPS command and returns whether it succeeded. Its output goes to stderr, because the
 * sidecar's stdout carries JSON-RPC frames. */
static int run(char *const argv[])
{
    posix_spawn_file_actions_t actions;
    posix_spawn_file_actions_init(&actions);
    posix_spawn_file_actions_adddup2(&actions, 2, 1);
    pid_t pid;
    int status = -1;
    int started = posix_spawnp(&pid, argv[0], &actions, NULL, argv, environ) == 0;
    posix_spawn_file_actions_destroy(&actions);
    if (!started || waitpid(pid, &status, 0) < 0) return 0;
    return WIFEXITED(status) && WEXITSTATUS(status) == 0;
}

BOOL OpenPrinterW(const WCHAR *name, void **handle, void *defaults)
{
    (void)defaults;
    char *printer = utf8(name);
    char *check[] = { "lpstat", "-p", printer, NULL };
    if (!name || !run(check)) {
        free(printer);
        errno = ENOENT;
        return 0;
    }
    Printer *result = calloc(1, sizeof(Printer));
    result->name = printer;
    *handle = result;
    return 1;
}

DWORD StartDocPrinterW(Printer *printer, DWORD level, DOC_INFO_1W *info)
{
    static DWORD jobs;
    if (!printer || level != 1 || printer->document) { errno = EINVAL; return 0; }
    strcpy(printer->path, "/tmp/winspool-XXXXXX");
    int file = mkstemp(printer->path);
    if (file < 0) return 0;
    printer->document = fdopen(file, "wb");
    free(printer->title);
    printer->title = utf8(info->pDocName);
    return ++jobs;
}

BOOL StartPagePrinter(Printer *printer)
{
    return printer && printer->document;
}

BOOL WritePrinter(Printer *printer, const void *bytes, DWORD count, DWORD *written)
{
    if (!printer || !printer->document) { errno = EINVAL; return 0; }
    *written = (DWORD)fwrite(bytes, 1, count, printer->document);
    return *written == count;
}

BOOL EndPagePrinter(Printer *printer)
{
    return printer && printer->document;
}

BOOL EndDocPrinter(Printer *printer)
{
    if (!printer || !printer->document) { errno = EINVAL; return 0; }
    int closed = fclose(printer->document) == 0;
    printer->document = NULL;
    char *submit[] = { "lp", "-d", printer->name, "-o", "raw", "-t", printer->title, printer->path, NULL };
    int submitted = closed && run(submit);
    unlink(printer->path);
    if (!submitted) errno = EIO;
    return submitted;
}

BOOL ClosePrinter(Printer *printer)
{
    if (!printer) return 0;
    if (printer->document) {
        fclose(printer->document);
        unlink(printer->path);
    }
    free(printer->name);
    free(printer->title);
    free(printer);
    return 1;
}
