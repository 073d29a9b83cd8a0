/* Stand-in for the NVIDIA display driver's nvapi64.dll, which is a device and is not on these
 * machines. It answers the ten settings calls that DisplayProfile.cs binds through
 * nvapi_QueryInterface, on a base profile kept in a text file: NVAPI_PROFILE, by default
 * nvapi-profile.txt in the current folder (no file is an empty profile). Load reads it and save
 * writes it back; nothing reaches the file before save. One line a row:
 *   XXXXXXXX 0 VALUE   a number setting, id and value in hex
 *   XXXXXXXX 3 TEXT    a text setting (ASCII), TEXT to the end of the line
 *   gpu TEXT           an OpenGL device listed as an available value of setting 20D0F3E6
 *   deny XXXXXXXX      a setting this driver does not take: set returns -104 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define SETTING_VERSION 0x00013020u /* 12320-byte setting record, version 1 */
#define VALUES_SIZE 414112u
#define OPENGL_GPU 0x20D0F3E6u
#define MISSING -160
#define NOT_TAKEN -104
#define BAD_VERSION -9
#define MAX_ROWS 512
#define TEXT 2048

typedef struct { int kind; uint32_t id, type, value; char text[TEXT]; } Row; /* kind: 'r', 'g', 'd' */
static Row rows[MAX_ROWS];
static int count;

static const char *file_name(void)
{
    const char *name = getenv("NVAPI_PROFILE");
    return name && *name ? name : "nvapi-profile.txt";
}

static Row *find(int kind, uint32_t id)
{
    for (int i = 0; i < count; i++)
        if (rows[i].kind == kind && rows[i].id == id) return &rows[i];
    return NULL;
}

static uint32_t word(const uint8_t *b, int offset) { uint32_t n; memcpy(&n, b + offset, 4); return n; }
static void put(uint8_t *b, int offset, uint32_t n) { memcpy(b + offset, &n, 4); }

static void to_wide(uint8_t *b, const char *text)
{
    for (int i = 0; text[i] && i < TEXT - 1; i++) b[2 * i] = (uint8_t)text[i];
}

static int Initialize(void) { return 0; }
static int CreateSession(void **session) { *session = rows; return 0; }
static int DestroySession(void *session) { (void)session; return 0; }
static int GetBaseProfile(void *session, void **profile) { (void)session; *profile = rows; return 0; }

static int LoadSettings(void *session)
{
    (void)session;
    char line[TEXT + 32];
    FILE *f = fopen(file_name(), "r");
    count = 0;
    if (!f) return 0;
    while (count < MAX_ROWS && fgets(line, sizeof line, f))
    {
        Row *r = &rows[count];
        int used = 0;
        line[strcspn(line, "\r\n")] = 0;
        memset(r, 0, sizeof *r);
        if (sscanf(line, "gpu %n", &used) == 0 && used) { r->kind = 'g'; snprintf(r->text, TEXT, "%s", line + used); }
        else if (sscanf(line, "deny %x", &r->id) == 1) r->kind = 'd';
        else if (sscanf(line, "%x %u %n", &r->id, &r->type, &used) == 2)
        {
            r->kind = 'r';
            if (r->type == 3) snprintf(r->text, TEXT, "%s", line + used);
            else r->value = (uint32_t)strtoul(line + used, NULL, 16);
        }
        else continue;
        count++;
    }
    fclose(f);
    return 0;
}

static int SaveSettings(void *session)
{
    (void)session;
    FILE *f = fopen(file_name(), "w");
    if (!f) return -1;
    for (int i = 0; i < count; i++)
    {
        Row *r = &rows[i];
        if (r->kind == 'g') fprintf(f, "gpu %s\n", r->text);
        else if (r->kind == 'd') fprintf(f, "deny %08X\n", r->id);
        else if (r->type == 3) fprintf(f, "%08X 3 %s\n", r->id, r->text);
        else fprintf(f, "%08X %u %X\n", r->id, r->type, r->value);
    }
    return fclose(f) == 0 ? 0 : -1;
}

static int GetSetting(void *session, void *profile, uint32_t id, uint8_t *setting)
{
    (void)session; (void)profile;
    if (word(setting, 0) != SETTING_VERSION) return BAD_VERSION;
    Row *r = find('r', id);
    if (!r) return MISSING;
    put(setting, 4100, id);
    put(setting, 4104, r->type);
    put(setting, 4108, 0); /* location: this profile */
    put(setting, 4112, 0); /* not the predefined value */
    memset(setting + 8220, 0, 4100);
    if (r->type == 3) to_wide(setting + 8220, r->text);
    else put(setting, 8220, r->value);
    return 0;
}

static int SetSetting(void *session, void *profile, const uint8_t *setting)
{
    (void)session; (void)profile;
    if (word(setting, 0) != SETTING_VERSION) return BAD_VERSION;
    uint32_t id = word(setting, 4100);
    if (find('d', id)) return NOT_TAKEN;
    Row *r = find('r', id);
    if (!r)
    {
        if (count == MAX_ROWS) return -1;
        r = &rows[count++];
    }
    memset(r, 0, sizeof *r);
    r->kind = 'r';
    r->id = id;
    r->type = word(setting, 4104);
    if (r->type == 3)
        for (int i = 0; i < TEXT - 1 && setting[8220 + 2 * i]; i++) r->text[i] = (char)setting[8220 + 2 * i];
    else r->value = word(setting, 8220);
    return 0;
}

static int DeleteProfileSetting(void *session, void *profile, uint32_t id)
{
    (void)session; (void)profile;
    Row *r = find('r', id);
    if (!r) return MISSING;
    memmove(r, r + 1, (size_t)(rows + count - (r + 1)) * sizeof *r);
    count--;
    return 0;
}

/* Lists the gpu rows as the available text values of the OpenGL GPU setting. */
static int EnumAvailableSettingValues(uint32_t id, uint32_t *max, uint8_t *values)
{
    if (word(values, 0) != (VALUES_SIZE | 0x10000u)) return BAD_VERSION;
    if (id != OPENGL_GPU) return MISSING;
    uint32_t listed = 0;
    memset(values + 4, 0, VALUES_SIZE - 4);
    put(values, 8, 3);
    for (int i = 0; i < count && listed < *max; i++)
        if (rows[i].kind == 'g') to_wide(values + 12 + 4100 * (1 + listed++), rows[i].text);
    put(values, 4, listed);
    *max = listed;
    return 0;
}

void *nvapi_QueryInterface(uint32_t id)
{
    switch (id)
    {
        case 0x0150E828: return (void *)Initialize;
        case 0x0694D52E: return (void *)CreateSession;
        case 0x375DBD6B: return (void *)LoadSettings;
        case 0xDA8466A0: return (void *)GetBaseProfile;
        case 0x73BF8338: return (void *)GetSetting;
        case 0x577DD202: return (void *)SetSetting;
        case 0xFCBC7E14: return (void *)SaveSettings;
        case 0x2EC39F90: return (void *)EnumAvailableSettingValues;
        case 0xE4A26362: return (void *)DeleteProfileSetting;
        case 0xDAD9CFF8: return (void *)DestroySession;
        default: return NULL;
    }
}
