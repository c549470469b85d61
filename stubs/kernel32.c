/*
 * Stand-in for the INI file functions of Windows' kernel32 (GetPrivateProfileString,
 * WritePrivateProfileString), which the server's IniFile calls through DllImport("kernel32").
 * Windows is not here: this works on real INI files as IniFile uses them.
 * Section and key names match whatever their case. Built as libkernel32.so beside LW_Server.exe.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef struct { char **line; int count; } Ini;

static char *trim(char *s)
{
    while (isspace((unsigned char)*s)) s++;
    char *e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1])) *--e = 0;
    return s;
}

static void ini_add(Ini *ini, int at, const char *text)
{
    ini->line = realloc(ini->line, sizeof(char *) * (ini->count + 1));
    memmove(&ini->line[at + 1], &ini->line[at], sizeof(char *) * (ini->count - at));
    ini->line[at] = strdup(text);
    ini->count++;
}

static void ini_remove(Ini *ini, int at)
{
    free(ini->line[at]);
    memmove(&ini->line[at], &ini->line[at + 1], sizeof(char *) * (ini->count - at - 1));
    ini->count--;
}

static void ini_load(Ini *ini, const char *path)
{
    char buf[4096];
    FILE *f = fopen(path, "r");
    ini->line = NULL;
    ini->count = 0;
    if (!f) return;
    while (fgets(buf, sizeof buf, f)) {
        buf[strcspn(buf, "\r\n")] = 0;
        ini_add(ini, ini->count, buf);
    }
    fclose(f);
}

static int ini_save(Ini *ini, const char *path)
{
    FILE *f = fopen(path, "w");
    if (!f) return 0;
    for (int i = 0; i < ini->count; i++) fprintf(f, "%s\n", ini->line[i]);
    return fclose(f) == 0;
}

static void ini_free(Ini *ini)
{
    for (int i = 0; i < ini->count; i++) free(ini->line[i]);
    free(ini->line);
}

/* Section name of a "[name]" line into name, else 0 */
static int section_name(const char *line, char *name, size_t size)
{
    char tmp[4096];
    snprintf(tmp, sizeof tmp, "%s", line);
    char *s = trim(tmp);
    size_t n = strlen(s);
    if (n < 2 || s[0] != '[' || s[n - 1] != ']') return 0;
    s[n - 1] = 0;
    snprintf(name, size, "%s", trim(s + 1));
    return 1;
}

/* Key of a "key=value" line into key and the value's offset in the line, else 0 */
static int key_name(const char *line, char *key, size_t size, const char **value)
{
    const char *eq = strchr(line, '=');
    char tmp[4096];
    if (!eq || line[0] == ';') return 0;
    snprintf(tmp, sizeof tmp, "%.*s", (int)(eq - line), line);
    snprintf(key, size, "%s", trim(tmp));
    *value = eq + 1;
    return 1;
}

/* Index of the section's header line, or -1; *end is the index after its last line */
static int find_section(Ini *ini, const char *section, int *end)
{
    char name[4096];
    for (int i = 0; i < ini->count; i++) {
        if (section_name(ini->line[i], name, sizeof name) && strcasecmp(name, section) == 0) {
            int j = i + 1;
            while (j < ini->count && !section_name(ini->line[j], name, sizeof name)) j++;
            *end = j;
            return i;
        }
    }
    return -1;
}

static int find_key(Ini *ini, int from, int to, const char *key, const char **value)
{
    char name[4096];
    for (int i = from; i < to; i++)
        if (key_name(ini->line[i], name, sizeof name, value) && strcasecmp(name, key) == 0) return i;
    return -1;
}

/* Appends a name and its \0 to a list while it fits, leaving room for the closing \0 */
static void list_add(char *out, int size, int *used, const char *name)
{
    int n = (int)strlen(name);
    if (*used + n + 2 > size) return;
    memcpy(out + *used, name, n + 1);
    *used += n + 1;
}

int GetPrivateProfileString(const char *section, const char *key, const char *deflt,
                            char *out, int size, const char *path)
{
    Ini ini;
    int used = 0, end, at;
    char name[4096];
    const char *value;

    if (size <= 0) return 0;
    ini_load(&ini, path);
    if (section == NULL || key == NULL) {
        if (section == NULL) {
            for (int i = 0; i < ini.count; i++)
                if (section_name(ini.line[i], name, sizeof name)) list_add(out, size, &used, name);
        } else if ((at = find_section(&ini, section, &end)) >= 0) {
            for (int i = at + 1; i < end; i++)
                if (key_name(ini.line[i], name, sizeof name, &value)) list_add(out, size, &used, name);
        }
        out[used] = 0;
        if (used == 0 && size > 1) out[1] = 0;
        ini_free(&ini);
        return used;
    }
    char found[4096];
    snprintf(found, sizeof found, "%s", deflt ? deflt : "");
    if ((at = find_section(&ini, section, &end)) >= 0 && find_key(&ini, at + 1, end, key, &value) >= 0)
        snprintf(found, sizeof found, "%s", value);
    snprintf(out, size, "%s", trim(found));
    ini_free(&ini);
    return (int)strlen(out);
}

int WritePrivateProfileString(const char *section, const char *key, const char *value, const char *path)
{
    Ini ini;
    int end, at, ok;
    const char *old;
    char line[8192];

    if (section == NULL) return 1;  /* flush: every write goes straight to the file */
    ini_load(&ini, path);
    at = find_section(&ini, section, &end);
    if (key == NULL) {
        if (at >= 0) for (int i = end - 1; i >= at; i--) ini_remove(&ini, i);
    } else {
        int k = at >= 0 ? find_key(&ini, at + 1, end, key, &old) : -1;
        if (value == NULL) {
            if (k >= 0) ini_remove(&ini, k);
        } else {
            if (k >= 0) {
                /* the key keeps the name it has in the file */
                snprintf(line, sizeof line, "%.*s=%s", (int)(strchr(ini.line[k], '=') - ini.line[k]), ini.line[k], value);
                free(ini.line[k]);
                ini.line[k] = strdup(line);
            } else {
                snprintf(line, sizeof line, "%s=%s", key, value);
                if (at < 0) {
                    char header[4096];
                    snprintf(header, sizeof header, "[%s]", section);
                    ini_add(&ini, ini.count, header);
                    at = ini.count - 1;
                    end = ini.count;
                }
                /* after the section's last non-blank line */
                while (end > at + 1 && ini.line[end - 1][strspn(ini.line[end - 1], " \t")] == 0) end--;
                ini_add(&ini, end, line);
            }
        }
    }
    ok = ini_save(&ini, path);
    ini_free(&ini);
    return ok;
}
