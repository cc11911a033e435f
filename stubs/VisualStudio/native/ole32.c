/* Stands in for the part of Windows' COM (ole32) that Visual Studio's setup query goes through under Mono:
 * CoCreateInstance of the setup configuration class answers an object whose GetInstanceForCurrentProcess
 * gives the running instance, whose GetInstallationVersion is the stand-in's Visual Studio version.
 * Mono's COM interop calls these through their vtables as it would call the real COM objects. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } GUID;
typedef struct Object { void **vtable; int32_t references; } Object;

#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define VISUAL_STUDIO_VERSION "17.14.36301.6"

static HRESULT query_interface(Object *self, const GUID *iid, void **result) { *result = self; self->references++; return S_OK; }
static uint32_t add_ref(Object *self) { return (uint32_t)++self->references; }
static uint32_t release(Object *self) { return (uint32_t)--self->references; }
static HRESULT not_implemented(void) { return E_NOTIMPL; }

/* A BSTR: the byte length, then the UTF-16 text; Mono frees it with its own allocator's free. */
static uint16_t *bstr(const char *text)
{
    size_t length = strlen(text);
    uint32_t *block = malloc(sizeof(uint32_t) + 2 * length + 2);
    uint16_t *chars = (uint16_t *)(block + 1);
    block[0] = (uint32_t)(2 * length);
    for (size_t i = 0; i < length; i++) chars[i] = (uint16_t)text[i];
    chars[length] = 0;
    return chars;
}

static HRESULT installation_version(Object *self, uint16_t **version) { *version = bstr(VISUAL_STUDIO_VERSION); return S_OK; }

/* ISetupInstance: GetInstanceId, GetInstallDate, GetInstallationName, GetInstallationPath, GetInstallationVersion. */
static void *instance_vtable[] = { query_interface, add_ref, release, not_implemented, not_implemented, not_implemented, not_implemented, installation_version };
static Object instance = { instance_vtable, 1 };

static HRESULT instance_for_current_process(Object *self, Object **result) { *result = &instance; instance.references++; return S_OK; }

/* ISetupConfiguration: EnumInstances, GetInstanceForCurrentProcess, GetInstanceForPath. */
static void *configuration_vtable[] = { query_interface, add_ref, release, not_implemented, instance_for_current_process, not_implemented };
static Object configuration = { configuration_vtable, 1 };

HRESULT CoInitializeEx(void *reserved, uint32_t flags) { return S_OK; }

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **result)
{
    *result = &configuration;
    configuration.references++;
    return S_OK;
}
