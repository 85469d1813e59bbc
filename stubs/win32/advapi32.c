/* Linux stand-in for the advapi32.dll calls of ObvaRia.Sandboxcs: the ACL calls that grant an
   AppContainer its working folder. The child that stands in for an AppContainer here already reaches
   the folder, so they succeed with empty records (freed with LocalFree); FreeSid frees a profile's
   SID from the userenv stand-in. */
#include <stdint.h>
#include <stdlib.h>

typedef uint32_t DWORD;

DWORD GetNamedSecurityInfoW(const uint16_t *name, int type, DWORD info, void **owner, void **group, void **dacl,
                            void **sacl, void **descriptor) {
    if (dacl) *dacl = NULL;
    if (descriptor) *descriptor = calloc(1, 20);
    return 0;
}

DWORD SetEntriesInAclW(DWORD count, void *entries, void *old_acl, void **new_acl) {
    *new_acl = calloc(1, 8);
    return 0;
}

DWORD SetNamedSecurityInfoW(const uint16_t *name, int type, DWORD info, void *owner, void *group, void *dacl, void *sacl) {
    return 0;
}

void *FreeSid(void *sid) { free(sid); return NULL; }
