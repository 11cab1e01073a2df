/*
 * Stand-in for the Windows calls that Mono on Linux lacks (see README, "Stand-ins"):
 *   gdi32.dll    AddFontMemResourceEx  registers font bytes with GDI (HubForm)
 *   shell32.dll  CommandLineToArgvW    splits a command line by the Windows rules (SelfTest)
 *   kernel32.dll LocalFree             frees the block CommandLineToArgvW returned
 * Loaded with LD_PRELOAD, it also makes fonts added to a libgdiplus PrivateFontCollection
 * usable: pango keeps the font list it saw when the collection's FcConfig was handed to it, so
 * after each FcConfigAppFontAddFile the pango font maps on that config are told it changed.
 * Built and bound by stubs/mono-run.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t wchar16;

/* GDI gives back a handle and the number of fonts in the bytes: a collection ("ttcf") holds
 * several, any other font file one. Text is drawn by libgdiplus here, so nothing more is kept. */
void *AddFontMemResourceEx(void *font, uint32_t size, void *reserved, uint32_t *count)
{
    const unsigned char *bytes = font;
    (void)reserved;
    if (font == NULL || size == 0 || count == NULL) return NULL;
    *count = size >= 12 && memcmp(bytes, "ttcf", 4) == 0
        ? (uint32_t)bytes[8] << 24 | (uint32_t)bytes[9] << 16 | (uint32_t)bytes[10] << 8 | bytes[11] : 1;
    return font;
}

/* The argument array and the strings it points to share one block, freed with LocalFree.
 * argv[0] ends at the first blank, or at its closing quote, and knows no escapes. Later arguments:
 * 2n backslashes before a quote give n backslashes and the quote toggles quoting; 2n+1 give n
 * and a literal quote; "" inside quotes gives a literal quote; other backslashes are literal. */
wchar16 **CommandLineToArgvW(const wchar16 *line, int *count)
{
    size_t length = 0, i = 0;
    int argc = 0;
    if (count == NULL) return NULL;
    while (line != NULL && line[length]) length++;
    wchar16 **argv = malloc((length + 2) * sizeof(wchar16 *) + (2 * length + 2) * sizeof(wchar16));
    if (argv == NULL) return NULL;
    wchar16 *out = (wchar16 *)(argv + length + 2);
    argv[argc++] = out;
    if (length > 0 && line[0] == '"') { for (i = 1; i < length && line[i] != '"'; i++) *out++ = line[i]; if (i < length) i++; }
    else for (; i < length && line[i] != ' ' && line[i] != '\t'; i++) *out++ = line[i];
    *out++ = 0;
    for (;;) {
        while (i < length && (line[i] == ' ' || line[i] == '\t')) i++;
        if (i >= length) break;
        int quoted = 0;
        argv[argc++] = out;
        while (i < length && (quoted || (line[i] != ' ' && line[i] != '\t'))) {
            if (line[i] == '\\') {
                size_t slashes = 0;
                while (i < length && line[i] == '\\') { slashes++; i++; }
                if (i < length && line[i] == '"') {
                    for (size_t k = 0; k < slashes / 2; k++) *out++ = '\\';
                    if (slashes % 2) { *out++ = '"'; i++; }
                } else for (size_t k = 0; k < slashes; k++) *out++ = '\\';
            } else if (line[i] == '"') {
                if (quoted && i + 1 < length && line[i + 1] == '"') { *out++ = '"'; i += 2; quoted = 0; }
                else { quoted = !quoted; i++; }
            } else *out++ = line[i++];
        }
        *out++ = 0;
    }
    argv[argc] = NULL;
    *count = argc;
    return argv;
}

void *LocalFree(void *memory)
{
    free(memory);
    return NULL;
}

/* Each pango font map with the FcConfig libgdiplus gave it. */
static struct { void *map, *config; } maps[64];
static int mapCount;

void pango_fc_font_map_set_config(void *map, void *config)
{
    static void (*real)(void *, void *);
    if (real == NULL) real = (void (*)(void *, void *))dlsym(RTLD_NEXT, "pango_fc_font_map_set_config");
    int i = 0;
    while (i < mapCount && maps[i].map != map) i++;
    if (i < (int)(sizeof maps / sizeof maps[0])) { maps[i].map = map; maps[i].config = config; if (i == mapCount) mapCount++; }
    if (real != NULL) real(map, config);
}

int FcConfigAppFontAddFile(void *config, const unsigned char *file)
{
    static int (*real)(void *, const unsigned char *);
    static void (*changed)(void *);
    if (real == NULL) real = (int (*)(void *, const unsigned char *))dlsym(RTLD_NEXT, "FcConfigAppFontAddFile");
    if (changed == NULL) changed = (void (*)(void *))dlsym(RTLD_DEFAULT, "pango_fc_font_map_config_changed");
    int result = real != NULL && real(config, file);
    for (int i = 0; i < mapCount && changed != NULL; i++) if (maps[i].config == config) changed(maps[i].map);
    return result;
}
