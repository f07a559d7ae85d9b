/*
 * Works around a bug in Debian's Mono 6.8 so that a mailto: URL reaches the desktop's handler.
 * Process.Start("mailto:...") goes through Mono's shell-execute, whose fallback to xdg-open is
 * dead code: once the URL is not found as a program, Process.Start throws "Cannot find the
 * specified file". Loaded into the program's mono process with LD_PRELOAD, this library makes a
 * mailto: name that is not a real file look like an executable file to Mono's access and stat
 * calls, and in the forked child turns the execve of that name into an execve of xdg-open with
 * the URL as its only argument (without LD_PRELOAD in the child's environment). Real files and
 * other names pass through untouched.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define XDG_OPEN "/usr/bin/xdg-open"

/* The mailto: URL that a path names, as Mono puts it behind the current directory; else NULL. */
static const char *mailto_url(const char *path)
{
    const char *url = strstr(path, "/mailto:");
    if (url != NULL)
        return url + 1;
    return strncmp(path, "mailto:", 7) == 0 ? path : NULL;
}

static int real_access(const char *path, int mode)
{
    return ((int (*)(const char *, int))dlsym(RTLD_NEXT, "access"))(path, mode);
}

static int real_stat(const char *path, struct stat *buf)
{
    return ((int (*)(const char *, struct stat *))dlsym(RTLD_NEXT, "stat"))(path, buf);
}

int access(const char *path, int mode)
{
    int saved = errno;
    int ret = real_access(path, mode);
    if (ret != 0 && mailto_url(path) != NULL) {
        errno = saved;
        return 0;
    }
    return ret;
}

int stat(const char *path, struct stat *buf)
{
    int saved = errno;
    int ret = real_stat(path, buf);
    if (ret != 0 && mailto_url(path) != NULL) {
        errno = saved;
        memset(buf, 0, sizeof(*buf));
        buf->st_mode = S_IFREG | 0755;
        return 0;
    }
    return ret;
}

int execve(const char *path, char *const argv[], char *const envp[])
{
    int (*real_execve)(const char *, char *const[], char *const[]) =
        (int (*)(const char *, char *const[], char *const[]))dlsym(RTLD_NEXT, "execve");
    const char *url = mailto_url(path);
    struct stat st;
    if (url == NULL || real_stat(path, &st) == 0)
        return real_execve(path, argv, envp);

    size_t count = 0;
    while (envp[count] != NULL)
        count++;
    char **env = calloc(count + 1, sizeof(char *));
    size_t kept = 0;
    for (size_t i = 0; i < count; i++)
        if (strncmp(envp[i], "LD_PRELOAD=", 11) != 0)
            env[kept++] = envp[i];

    char *const args[] = { "xdg-open", (char *)url, NULL };
    return real_execve(XDG_OPEN, args, env);
}
