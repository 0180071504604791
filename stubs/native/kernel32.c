/* 代替品：kernel32.dll 的命名互斥量 CreateMutex / WaitForSingleObject / ReleaseMutex / CloseHandle（EVNOLIO、DranoRia、TaxDevice 的 UKey 用）。
 * 同名返回同一把可重入的 pthread 互斥量（进程内），与 Windows 命名互斥量一样可由持有线程重复等待。 */
#include <pthread.h>
#include <string.h>
#include <stdlib.h>

struct named { char name[128]; pthread_mutex_t m; struct named *next; };
static struct named *mutexes;
static pthread_mutex_t table = PTHREAD_MUTEX_INITIALIZER;

void *CreateMutex(void *attrs, int initialOwner, const char *name)
{
    pthread_mutex_lock(&table);
    struct named *n = mutexes;
    while (n && strcmp(n->name, name ? name : "")) n = n->next;
    if (!n) {
        pthread_mutexattr_t a;
        n = calloc(1, sizeof *n);
        strncpy(n->name, name ? name : "", sizeof n->name - 1);
        pthread_mutexattr_init(&a);
        pthread_mutexattr_settype(&a, PTHREAD_MUTEX_RECURSIVE);
        pthread_mutex_init(&n->m, &a);
        n->next = mutexes;
        mutexes = n;
    }
    pthread_mutex_unlock(&table);
    if (initialOwner) pthread_mutex_lock(&n->m);
    return n;
}

/* 0 = WAIT_OBJECT_0；只支持无限等待 */
unsigned int WaitForSingleObject(void *handle, unsigned int ms)
{
    return pthread_mutex_lock(&((struct named *)handle)->m) == 0 ? 0 : 0xFFFFFFFF;
}

int ReleaseMutex(void *handle)
{
    return pthread_mutex_unlock(&((struct named *)handle)->m) == 0;
}

/* 同名互斥量在进程内一直保留，关闭句柄不释放它 */
int CloseHandle(void *handle)
{
    return 1;
}
