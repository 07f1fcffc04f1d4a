// Stand-in for the Windows named pipe calls of kernel32.dll, for running Game Link under Mono on
// Linux. GameLink.exe.config maps kernel32.dll to this library (kernel32.so beside the exe).
//
// The pipe \\.\pipe\NAME is a Unix stream socket in the abstract namespace, named after the full
// pipe name (UTF-8, as it is, without a trailing NUL). The kernel frees such a name with the last
// process that holds it, however that process ended. The game (stubs/game.py, or a test) connects
// to the same name and writes its bytes.
//
// Failures return what the Win32 call returns, with the Windows error code in errno; Mono hands
// that to Marshal.GetLastWin32Error when the DllImport says SetLastError = true. A call that a
// signal interrupts fails instead of waiting on: Mono interrupts the blocked pipe thread that way
// when the process exits, and would wait for it forever otherwise.
#include <errno.h>
#include <poll.h>
#include <stddef.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <unistd.h>

#define ERROR_ACCESS_DENIED 5
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_BROKEN_PIPE 109
#define ERROR_BAD_PIPE 230
#define ERROR_NO_DATA 232
#define ERROR_FILENAME_EXCED_RANGE 206
#define ERROR_OPERATION_ABORTED 995

#define INVALID_HANDLE_VALUE ((void *)(intptr_t)-1)

// One pipe instance: the listening socket that holds the name, and the connected game, if any.
typedef struct
{
    int listener;
    int game;
} Pipe;

static int Fail(int winError)
{
    errno = winError;
    return 0;
}

void *CreateNamedPipeW(const uint16_t *name, uint32_t openMode, uint32_t pipeMode,
    uint32_t maxInstances, uint32_t outBufferSize, uint32_t inBufferSize, uint32_t defaultTimeout,
    void *securityAttributes)
{
    // sun_path[0] stays 0, which makes the name abstract; the rest is the name as UTF-8. Game
    // Link's pipe names pass char.IsLetterOrDigit, which no surrogate does, so a char takes at
    // most three bytes.
    struct sockaddr_un addr;
    memset(&addr, 0, sizeof(addr));
    addr.sun_family = AF_UNIX;
    size_t len = 1;
    for (; *name; name++)
    {
        uint16_t c = *name;
        size_t need = c < 0x80 ? 1 : c < 0x800 ? 2 : 3;
        if (len + need > sizeof(addr.sun_path)) { errno = ERROR_FILENAME_EXCED_RANGE; return INVALID_HANDLE_VALUE; }
        if (need == 1) addr.sun_path[len++] = (char)c;
        else if (need == 2)
        {
            addr.sun_path[len++] = (char)(0xC0 | (c >> 6));
            addr.sun_path[len++] = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            addr.sun_path[len++] = (char)(0xE0 | (c >> 12));
            addr.sun_path[len++] = (char)(0x80 | ((c >> 6) & 0x3F));
            addr.sun_path[len++] = (char)(0x80 | (c & 0x3F));
        }
    }

    Pipe *p = malloc(sizeof(Pipe));
    if (p == NULL) { errno = ERROR_NOT_ENOUGH_MEMORY; return INVALID_HANDLE_VALUE; }
    p->game = -1;
    p->listener = socket(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0);
    // A name that a live process already holds is the case of another owner: the Win32 call
    // fails with access denied under FILE_FLAG_FIRST_PIPE_INSTANCE.
    if (p->listener < 0 ||
        bind(p->listener, (struct sockaddr *)&addr, (socklen_t)(offsetof(struct sockaddr_un, sun_path) + len)) != 0 ||
        listen(p->listener, 1) != 0)
    {
        int err = errno == EADDRINUSE ? ERROR_ACCESS_DENIED : ERROR_BAD_PIPE;
        if (p->listener >= 0) close(p->listener);
        free(p);
        errno = err;
        return INVALID_HANDLE_VALUE;
    }
    return p;
}

int ConnectNamedPipe(Pipe *p, void *overlapped)
{
    // As on Windows, a game that opened the pipe and closed it again, writing nothing, before
    // this call leaves the pipe closing: the call fails with no data until DisconnectNamedPipe.
    struct pollfd waiting = { p->listener, POLLIN, 0 };
    int before = p->game >= 0 || poll(&waiting, 1, 0) > 0;
    // Blocks until the game opens the pipe.
    if (p->game < 0) p->game = accept(p->listener, NULL, NULL);
    if (p->game < 0) return Fail(errno == EINTR ? ERROR_OPERATION_ABORTED : ERROR_BAD_PIPE);
    char c;
    return before && recv(p->game, &c, 1, MSG_PEEK | MSG_DONTWAIT) == 0 ? Fail(ERROR_NO_DATA) : 1;
}

int ReadFile(Pipe *p, uint8_t *buffer, uint32_t toRead, uint32_t *read, void *overlapped)
{
    ssize_t n = recv(p->game, buffer, toRead, 0);
    *read = n > 0 ? (uint32_t)n : 0;
    // As on Windows, a read after the game has closed its end fails with a broken pipe.
    return n > 0 ? 1 : Fail(ERROR_BROKEN_PIPE);
}

int DisconnectNamedPipe(Pipe *p)
{
    if (p->game >= 0) close(p->game);
    p->game = -1;
    return 1;
}
