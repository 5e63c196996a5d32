/*
 * Stand-in for the Windows kernel's named events (kernel32.dll: CreateEventW, SetEvent,
 * WaitForSingleObject, CloseHandle), shared between processes on Linux. Mono resolves kernel32.dll
 * in the process itself, so this library is loaded with LD_PRELOAD.
 *
 * An event is a file under /tmp/kernel32-events holding two bytes: manual reset, signalled.
 * Each open handle holds a shared flock on it, which the system drops when the process ends.
 * As on Windows, an event lives only while some handle holds it open: the first CreateEventW
 * after the last handle closed starts it anew, so setting an event no other process holds does
 * nothing lasting.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <fcntl.h>
#include <unistd.h>
#include <time.h>
#include <sys/file.h>
#include <sys/stat.h>

#define EVENT_DIR "/tmp/kernel32-events"
#define WAIT_OBJECT_0 0
#define WAIT_TIMEOUT 0x102
#define WAIT_FAILED 0xFFFFFFFF
#define INFINITE 0xFFFFFFFF

/* All changes of every event are made under this one lock */
static int lock_all(void)
{
    int fd = open(EVENT_DIR "/.lock", O_RDWR | O_CREAT, 0666);
    if (fd >= 0)
        flock(fd, LOCK_EX);
    return fd;
}

static void unlock_all(int fd)
{
    if (fd >= 0)
        close(fd);
}

/* A handle is the event file's descriptor plus one, so that it is never zero */
static int event_fd(void *handle)
{
    return (int)(intptr_t)handle - 1;
}

void *CreateEventW(void *attributes, int manual_reset, int initial_state, const uint16_t *name)
{
    char path[512];
    size_t len = snprintf(path, sizeof(path), "%s/", EVENT_DIR);
    (void)attributes;

    mkdir(EVENT_DIR, 0777);
    for (; name && *name && len < sizeof(path) - 1; ++name)
        path[len++] = (*name < 128 && *name != '/') ? (char)*name : '_';
    path[len] = '\0';

    int lock = lock_all();
    int fd = open(path, O_RDWR | O_CREAT, 0666);
    if (fd >= 0)
    {
        /* Nobody else holds it: the event is new */
        if (flock(fd, LOCK_EX | LOCK_NB) == 0)
        {
            char state[2] = { (char)(manual_reset != 0), (char)(initial_state != 0) };
            pwrite(fd, state, 2, 0);
        }
        flock(fd, LOCK_SH);
    }
    unlock_all(lock);

    return fd < 0 ? NULL : (void *)(intptr_t)(fd + 1);
}

int SetEvent(void *handle)
{
    char signalled = 1;
    int lock = lock_all();
    int done = pwrite(event_fd(handle), &signalled, 1, 1) == 1;
    unlock_all(lock);
    return done;
}

/* Polls the event; an automatic reset event is reset by the wait that sees it signalled */
uint32_t WaitForSingleObject(void *handle, uint32_t milliseconds)
{
    struct timespec pause = { 0, 20 * 1000 * 1000 };
    uint32_t waited = 0;

    for (;;)
    {
        char state[2];
        int lock = lock_all();
        int got = pread(event_fd(handle), state, 2, 0);
        if (got == 2 && state[1] && !state[0])
        {
            char reset = 0;
            pwrite(event_fd(handle), &reset, 1, 1);
        }
        unlock_all(lock);

        if (got != 2)
            return WAIT_FAILED;
        if (state[1])
            return WAIT_OBJECT_0;
        if (milliseconds != INFINITE && waited >= milliseconds)
            return WAIT_TIMEOUT;
        nanosleep(&pause, NULL);
        waited += 20;
    }
}

int CloseHandle(void *handle)
{
    return close(event_fd(handle)) == 0;
}
