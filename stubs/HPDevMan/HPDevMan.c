/*
 * Stand-in for the device manager DLL (HPDevMan.dll), built here as libHPDevMan.so.
 * The devices are kept in a text file, one record a line, "ID:Description:bus field:State[@problem code]:Parent ID";
 * its path is the HPDEVMAN_TABLE environment variable (default: HPDevMan.txt in the current folder).
 * EnumDevice returns the records joined by '|' as one UTF-16 string; TriggerDevice(id, 1) enables the
 * device (state DN_STARTED) and (id, 2) disables it (state CM_PROB_DISABLED), in the file.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define MAX_LINES 256
#define MAX_LINE 1024

static uint16_t result[MAX_LINES * MAX_LINE];

static const char *table_path(void)
{
    const char *path = getenv("HPDEVMAN_TABLE");
    return path && *path ? path : "HPDevMan.txt";
}

static int read_table(char lines[][MAX_LINE])
{
    int count = 0;
    FILE *file = fopen(table_path(), "r");
    if (!file)
        return 0;
    while (count < MAX_LINES && fgets(lines[count], MAX_LINE, file)) {
        lines[count][strcspn(lines[count], "\r\n")] = 0;
        if (lines[count][0])
            count++;
    }
    fclose(file);
    return count;
}

uint16_t *EnumDevice(const uint16_t *className)
{
    static char lines[MAX_LINES][MAX_LINE];
    int count = read_table(lines);
    size_t n = 0;
    (void)className;
    for (int i = 0; i < count; i++) {
        if (i > 0)
            result[n++] = '|';
        for (const char *c = lines[i]; *c; c++)
            result[n++] = (unsigned char)*c;
    }
    result[n] = 0;
    return result;
}

int TriggerDevice(const uint16_t *deviceID, int ctrlCode)
{
    static char lines[MAX_LINES][MAX_LINE];
    char id[MAX_LINE], updated[MAX_LINE];
    const char *state = ctrlCode == 1 ? "DN_STARTED" : ctrlCode == 2 ? "CM_PROB_DISABLED" : NULL;
    int count = read_table(lines), changed = 0;
    size_t n = 0;
    FILE *file;

    while (deviceID[n] && n + 1 < sizeof id)
        id[n] = (char)deviceID[n], n++;
    id[n] = 0;
    if (!state)
        return 0;
    for (int i = 0; i < count; i++) {
        /* the state is the fourth field: keep what stands before it and from the fifth on */
        char *colon = strchr(lines[i], ':'), *state_start, *state_end;
        if (!colon || (size_t)(colon - lines[i]) != n || strncasecmp(lines[i], id, n) != 0)
            continue;
        state_start = strchr(colon + 1, ':');
        state_start = state_start ? strchr(state_start + 1, ':') : NULL;
        state_end = state_start ? strchr(state_start + 1, ':') : NULL;
        if (!state_end)
            continue;
        snprintf(updated, sizeof updated, "%.*s%s%s", (int)(state_start + 1 - lines[i]), lines[i], state, state_end);
        strcpy(lines[i], updated);
        changed = 1;
    }
    if (!changed || !(file = fopen(table_path(), "w")))
        return 0;
    for (int i = 0; i < count; i++)
        fprintf(file, "%s\n", lines[i]);
    fclose(file);
    return 1;
}
