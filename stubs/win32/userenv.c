/* Linux stand-in for the userenv.dll AppContainer profile calls of ObvaRia.Sandboxcs: a profile's
   SID is a record holding the profile's UTF-16 name, freed with FreeSid (advapi32 stand-in). */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

int32_t DeriveAppContainerSidFromAppContainerName(const uint16_t *name, void **sid) {
    size_t size = 2;
    while (name[size / 2 - 1]) size += 2;
    *sid = memcpy(malloc(size), name, size);
    return 0;
}

int32_t CreateAppContainerProfile(const uint16_t *name, const uint16_t *display_name, const uint16_t *description,
                                  void *capabilities, uint32_t capability_count, void **sid) {
    return DeriveAppContainerSidFromAppContainerName(name, sid);
}
