/* Stand-in for Windows' loader (kernel32), which this machine lacks: only the three calls
   that BIOS makes through DllImport("kernel32"). LoadLibrary reads a PE file into memory,
   GetProcAddress finds a named export's bytes in it, FreeLibrary frees it.
   It runs no code of the DLL. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>

typedef struct
{
    long size;
    unsigned char image[];
} module;

static uint32_t read16(const unsigned char *p)
{
    return p[0] | p[1] << 8;
}

static uint32_t read32(const unsigned char *p)
{
    return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24;
}

/* file offset of an RVA through the section table, -1 when no section holds it */
static long offsetOf(const module *m, uint32_t rva)
{
    const unsigned char *pe = m->image + read32(m->image + 0x3C);
    const unsigned char *section = pe + 24 + read16(pe + 20);
    uint32_t count = read16(pe + 6);

    for (uint32_t i = 0; i < count && section + 40 <= m->image + m->size; i++, section += 40)
    {
        uint32_t address = read32(section + 12), rawSize = read32(section + 16), raw = read32(section + 20);
        if (rva >= address && rva - address < rawSize && raw + (rva - address) < (uint32_t)m->size)
            return raw + (rva - address);
    }
    return -1;
}

void *LoadLibrary(const char *libraryName)
{
    FILE *file = fopen(libraryName, "rb");
    if (file == NULL)
        return NULL;

    fseek(file, 0, SEEK_END);
    long size = ftell(file);
    rewind(file);

    /* one NUL past the end keeps every name read inside the image */
    module *m = calloc(1, sizeof(module) + size + 1);
    if (m == NULL || size < 0x40 || fread(m->image, 1, size, file) != (size_t)size)
    {
        fclose(file);
        free(m);
        return NULL;
    }
    fclose(file);
    m->size = size;

    uint32_t pe = read32(m->image + 0x3C);
    if (memcmp(m->image, "MZ", 2) != 0 || (long)pe + 0x100 > size || memcmp(m->image + pe, "PE\0\0", 4) != 0)
    {
        free(m);
        return NULL;
    }
    return m;
}

void *GetProcAddress(void *hModule, const char *procName)
{
    module *m = hModule;
    if (m == NULL || procName == NULL)
        return NULL;

    /* the export directory is the first data directory: PE32 and PE32+ place it apart */
    const unsigned char *optional = m->image + read32(m->image + 0x3C) + 24;
    long exports = offsetOf(m, read32(optional + (read16(optional) == 0x20B ? 112 : 96)));
    if (exports < 0 || exports + 40 > m->size)
        return NULL;

    const unsigned char *directory = m->image + exports;
    long functions = offsetOf(m, read32(directory + 28));
    long names = offsetOf(m, read32(directory + 32));
    long ordinals = offsetOf(m, read32(directory + 36));
    uint32_t count = read32(directory + 24);

    for (uint32_t i = 0; names >= 0 && ordinals >= 0 && functions >= 0 && i < count; i++)
    {
        if (names + 4 * (i + 1) > m->size || ordinals + 2 * (i + 1) > m->size)
            break;

        long name = offsetOf(m, read32(m->image + names + 4 * i));
        if (name >= 0 && strcmp((const char *)m->image + name, procName) == 0)
        {
            uint32_t ordinal = read16(m->image + ordinals + 2 * i);
            if (functions + 4 * (ordinal + 1) > m->size)
                return NULL;

            long function = offsetOf(m, read32(m->image + functions + 4 * ordinal));
            return function < 0 ? NULL : m->image + function;
        }
    }
    return NULL;
}

int FreeLibrary(void *hLibModule)
{
    free(hLibModule);
    return 1;
}
