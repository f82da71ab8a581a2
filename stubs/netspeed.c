/*
 * Stand-in for the native netspeed runtime (netspeed.dll), which cannot be had here.
 * It opens no tunnel adapter or proxy: netspeed_startup checks its arguments, then runs
 * until netspeed_shutdown is called with the same runtime id, as the real runtime does.
 * Built by NetServiceProc/NetServiceProc.csproj into libnetspeed.so when not on Windows.
 */
#include <pthread.h>
#include <stdlib.h>
#include <sys/stat.h>

struct run
{
    unsigned int id;
    int stop;
    struct run *next;
};

static struct run *runs;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t changed = PTHREAD_COND_INITIALIZER;

/* The string is the library's own: the caller must not free it. */
const char *netspeed_version(void)
{
    return "netspeed stand-in 1.0";
}

int netspeed_startup(unsigned int runtimeid, const char *home_dir, const char *config_str, const char *key)
{
    struct stat st;
    struct run self = { runtimeid, 0, NULL };
    struct run **p;
    (void)key;

    if (config_str == NULL || config_str[0] == '\0')
        return 1;
    if (home_dir == NULL || stat(home_dir, &st) != 0 || !S_ISDIR(st.st_mode))
        return 2;

    pthread_mutex_lock(&lock);
    self.next = runs;
    runs = &self;
    while (!self.stop)
        pthread_cond_wait(&changed, &lock);
    for (p = &runs; *p != &self; p = &(*p)->next)
        ;
    *p = self.next;
    pthread_mutex_unlock(&lock);
    return 0;
}

int netspeed_shutdown(unsigned int runtimeid)
{
    struct run *r;
    int found = 0;

    pthread_mutex_lock(&lock);
    for (r = runs; r != NULL; r = r->next)
    {
        if (r->id == runtimeid && !r->stop)
        {
            r->stop = 1;
            found = 1;
        }
    }
    pthread_cond_broadcast(&changed);
    pthread_mutex_unlock(&lock);
    return found;
}
