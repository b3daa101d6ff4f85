/*
 * Stand-in for Windows' wininet.dll (InternetQueryOptionW, InternetSetOptionW) and kernel32.dll
 * (GlobalFree), built as libwininet.so and libkernel32.so so that Mono can load them. It is not
 * WinINET: it keeps one user's per-connection proxy options (flags, proxy server, bypass list and
 * auto-config URL) in a file, WININET_STUB_FILE or else ~/.wininet-proxy, and answers queries with
 * what the last set stored (flags 1, direct, when nothing was ever set).
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* Laid out as WinInetProxy marshals it: the value follows the option id at offset 4, as on x86. */
typedef struct __attribute__((packed, aligned(4))) { uint32_t option; union { uint32_t number; uint16_t *text; uint64_t time; } value; } conn_option;
typedef struct { uint32_t size; uint16_t *connection; uint32_t count; uint32_t error; conn_option *options; } conn_option_list;

static uint32_t flags = 1;
static uint16_t *texts[3];
static uint32_t lengths[3];

static void settings_path(char *path, size_t size)
{
    const char *file = getenv("WININET_STUB_FILE");
    if (file && *file) snprintf(path, size, "%s", file);
    else snprintf(path, size, "%s/.wininet-proxy", getenv("HOME"));
}

/* The file holds the flags, then each string as a length in UTF-16 units and those units. */
static void load(void)
{
    char path[4096];
    settings_path(path, sizeof path);
    flags = 1;
    for (int i = 0; i < 3; i++) { free(texts[i]); texts[i] = NULL; lengths[i] = 0; }
    FILE *file = fopen(path, "rb");
    if (!file) return;
    if (fread(&flags, sizeof flags, 1, file) != 1) flags = 1;
    for (int i = 0; i < 3; i++)
    {
        if (fread(&lengths[i], sizeof lengths[i], 1, file) != 1 || lengths[i] > (1u << 20)) { lengths[i] = 0; break; }
        texts[i] = calloc(lengths[i] + 1, sizeof(uint16_t));
        if (fread(texts[i], sizeof(uint16_t), lengths[i], file) != lengths[i]) { lengths[i] = 0; texts[i][0] = 0; }
    }
    fclose(file);
}

static int save(void)
{
    char path[4096];
    settings_path(path, sizeof path);
    FILE *file = fopen(path, "wb");
    if (!file) return 0;
    fwrite(&flags, sizeof flags, 1, file);
    for (int i = 0; i < 3; i++)
    {
        fwrite(&lengths[i], sizeof lengths[i], 1, file);
        fwrite(texts[i], sizeof(uint16_t), lengths[i], file);
    }
    return fclose(file) == 0;
}

static uint16_t *copy_text(const uint16_t *text, uint32_t *length)
{
    uint32_t count = 0;
    while (text && text[count]) count++;
    uint16_t *result = calloc(count + 1, sizeof(uint16_t));
    if (count) memcpy(result, text, count * sizeof(uint16_t));
    if (length) *length = count;
    return result;
}

/* Option 75 (per-connection options): 1 and 10 flags, 2 server, 3 bypass, 4 auto-config URL. */
int InternetQueryOptionW(void *internet, uint32_t option, conn_option_list *list, uint32_t *length)
{
    (void)internet; (void)length;
    if (option != 75) return 0;
    load();
    for (uint32_t i = 0; i < list->count; i++)
    {
        conn_option *entry = &list->options[i];
        if (entry->option == 1 || entry->option == 10) entry->value.number = flags;
        else if (entry->option >= 2 && entry->option <= 4)
            entry->value.text = lengths[entry->option - 2] ? copy_text(texts[entry->option - 2], NULL) : NULL;
        else return 0;
    }
    return 1;
}

/* 39 (settings changed) and 37 (refresh) take no buffer and only succeed. */
int InternetSetOptionW(void *internet, uint32_t option, conn_option_list *list, uint32_t length)
{
    (void)internet; (void)length;
    if (option == 39 || option == 37) return 1;
    if (option != 75) return 0;
    load();
    for (uint32_t i = 0; i < list->count; i++)
    {
        conn_option *entry = &list->options[i];
        if (entry->option == 1) flags = entry->value.number;
        else if (entry->option >= 2 && entry->option <= 4)
        {
            free(texts[entry->option - 2]);
            texts[entry->option - 2] = copy_text(entry->value.text, &lengths[entry->option - 2]);
        }
        else return 0;
    }
    return save();
}

void *GlobalFree(void *memory)
{
    free(memory);
    return NULL;
}
