/* Stand-in for three macOS C functions (Foundation's NSSearchPathForDirectoriesInDomains and IOKit's
 * IOPMAssertionCreateWithName and IOPMAssertionRelease), built by stubs/macOS/macOS.csproj with this machine's gcc.
 *
 * Handle formats of the stand-in (read by CoreFoundation.CFString / CFArray in the C# part):
 *   CFString handle: pointer to a NUL-terminated UTF-8 string.
 *   CFArray of strings: UTF-8 strings, each ended by NUL, the list ended by an empty string (one more NUL).
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <pwd.h>
#include <unistd.h>

#define NSApplicationDirectory 1
#define NSUserDomainMask 1
#define NSLocalDomainMask 2

static const char *home_folder(void)
{
    const char *home = getenv("HOME");
    if (home && *home) return home;
    struct passwd *pw = getpwuid(getuid());
    return pw ? pw->pw_dir : "/";
}

/* Appends s (and its NUL) to the list buffer. */
static char *append(char *buf, size_t *len, const char *s)
{
    size_t n = strlen(s) + 1;
    char *grown = realloc(buf, *len + n + 1);
    if (!grown) return buf;
    memcpy(grown + *len, s, n);
    *len += n;
    grown[*len] = '\0';
    return grown;
}

/* NSArray<NSString*> *NSSearchPathForDirectoriesInDomains(NSSearchPathDirectory, NSSearchPathDomainMask, BOOL expandTilde)
 * Answers this machine's application folders: $HOME/Applications (user domain) and /Applications (local domain).
 * The list is allocated once per call and, like an autoreleased array that nobody releases, not freed. */
void *NSSearchPathForDirectoriesInDomains(uintptr_t directory, uintptr_t domainMask, int32_t expandTilde)
{
    size_t len = 0;
    char *buf = calloc(1, 2);
    if (!buf) return NULL;

    if (directory == NSApplicationDirectory)
    {
        if (domainMask & NSUserDomainMask)
        {
            char path[4096];
            if (expandTilde)
            {
                const char *home = home_folder();
                size_t h = strlen(home);
                while (h > 1 && home[h - 1] == '/') h--;
                snprintf(path, sizeof path, "%.*s/Applications", (int)h, home);
            }
            else
                snprintf(path, sizeof path, "~/Applications");
            buf = append(buf, &len, path);
        }
        if (domainMask & NSLocalDomainMask)
            buf = append(buf, &len, "/Applications");
    }
    return buf;
}

/* IOReturn IOPMAssertionCreateWithName(CFStringRef type, IOPMAssertionLevel level, CFStringRef name, IOPMAssertionID *id)
 * Prints the assertion it was asked for, hands out an id and returns kIOReturnSuccess (0). */
int32_t IOPMAssertionCreateWithName(const char *assertionType, uint32_t assertionLevel, const char *assertionName, uint32_t *assertionID)
{
    static uint32_t next_id = 0x1000;
    fflush(stdout);
    printf("[host] power assertion %s level %u name %s\n",
           assertionType ? assertionType : "(null)", assertionLevel, assertionName ? assertionName : "(null)");
    fflush(stdout);
    if (assertionID) *assertionID = __atomic_add_fetch(&next_id, 1, __ATOMIC_SEQ_CST);
    return 0;
}

/* IOReturn IOPMAssertionRelease(IOPMAssertionID id)
 * Prints the release and returns kIOReturnSuccess (0). */
int32_t IOPMAssertionRelease(uint32_t assertionID)
{
    fflush(stdout);
    printf("[host] power assertion %u released\n", assertionID);
    fflush(stdout);
    return 0;
}
