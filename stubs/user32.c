/* 替身：Windows 的 user32.dll。窗口是以"类名|标题"命名的抽象 Unix 套接字。 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <unistd.h>

typedef intptr_t (*WNDPROC)(intptr_t, unsigned, intptr_t, intptr_t);
typedef struct { unsigned style; WNDPROC proc; int extra[2]; void *handles[4]; char *menu, *name; } WNDCLASS;
typedef struct { intptr_t data; int size; char *ptr; } COPYDATASTRUCT;
typedef struct { unsigned msg; intptr_t wparam; COPYDATASTRUCT cds; } HEAD;

/* 窗口类和窗口的表，句柄是序号加一 */
static char names[64][100];
static WNDPROC procs[64];
static int fds[64], count;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static intptr_t slot(const char *cls, const char *title)
{
    char name[100];
    int i;
    snprintf(name, sizeof name, title ? "%s|%s" : "%s", cls, title);
    pthread_mutex_lock(&lock);
    for (i = 0; i < count && strcmp(names[i], name); i++);
    if (i == count)
        strcpy(names[count++], name);
    pthread_mutex_unlock(&lock);
    return i + 1;
}

static int open_socket(intptr_t hwnd, int listening)
{
    struct sockaddr_un a = { AF_UNIX };
    int fd = socket(AF_UNIX, SOCK_STREAM, 0);
    strcpy(a.sun_path + 1, names[hwnd - 1]);
    if (listening ? bind(fd, (void *)&a, sizeof a) || listen(fd, 16) : connect(fd, (void *)&a, sizeof a))
        return close(fd), -1;
    return fd;
}

/* 每条消息在自己的线程上交给窗口过程；数据后不补零 */
static void *serve(void *arg)
{
    intptr_t hwnd = (intptr_t)arg, result = 0;
    HEAD h = { 0 };
    pthread_t t;
    int fd = accept(fds[hwnd - 1], NULL, NULL);
    pthread_create(&t, NULL, serve, arg);
    pthread_detach(t);
    if (recv(fd, &h, sizeof h, MSG_WAITALL) == sizeof h
        && recv(fd, h.cds.ptr = memset(calloc(h.cds.size + 4, 1), 1, h.cds.size + 2), h.cds.size, MSG_WAITALL) == h.cds.size)
        result = procs[hwnd - 1](hwnd, h.msg, h.wparam, (intptr_t)&h.cds);
    send(fd, &result, sizeof result, MSG_NOSIGNAL);
    free(h.cds.ptr);
    close(fd);
    return NULL;
}

unsigned short RegisterClass(const WNDCLASS *wc)
{
    intptr_t atom = slot(wc->name, NULL);
    procs[atom - 1] = wc->proc;
    return atom;
}

intptr_t CreateWindowEx(unsigned ex, const char *cls, const char *title)
{
    intptr_t hwnd = slot(cls, title);
    pthread_t t;
    procs[hwnd - 1] = procs[slot(cls, NULL) - 1];
    if (!procs[hwnd - 1] || (fds[hwnd - 1] = open_socket(hwnd, 1)) < 0)
        return 0;
    pthread_create(&t, NULL, serve, (void *)hwnd);
    pthread_detach(t);
    return hwnd;
}

intptr_t DefWindowProc(void)
{
    return 0;
}

intptr_t FindWindow(const char *cls, const char *title)
{
    intptr_t hwnd = slot(cls, title);
    int fd = open_socket(hwnd, 0);
    close(fd);
    return fd < 0 ? 0 : hwnd;
}

intptr_t SendMessage(intptr_t hwnd, unsigned msg, intptr_t wparam, const COPYDATASTRUCT *cds)
{
    HEAD h = { msg, wparam, *cds };
    intptr_t result = 0;
    int fd = hwnd > 0 ? open_socket(hwnd, 0) : -1;
    if (fd >= 0 && send(fd, &h, sizeof h, MSG_NOSIGNAL) == sizeof h && send(fd, cds->ptr, cds->size, MSG_NOSIGNAL) == cds->size)
        recv(fd, &result, sizeof result, MSG_WAITALL);
    close(fd);
    return result;
}

intptr_t ChangeWindowMessageFilter(void)
{
    return 1;
}
