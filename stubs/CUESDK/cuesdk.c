/* A stand-in for Corsair's CUESDK lighting library (the CgSdk* calls of src/Native/Corsair/CUESDK.cs): a device
   that takes the game's control and records each state and event it sets, with the states then active, in
   CUESDK.log beside this library. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <pthread.h>
#include <stdbool.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef struct {
    const char *sdk_version;
    const char *server_version;
    int protocol_version;
    int server_protocol_version;
    bool breaking_changes;
} CorsairProtocolDetails;

#define MAX_STATES 64
static char *states[MAX_STATES];
static int state_count;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static void record(const char *call, const char *name) {
    static char path[4096];
    if (!path[0]) {
        Dl_info info;
        if (dladdr((void *)record, &info) && info.dli_fname && strrchr(info.dli_fname, '/'))
            snprintf(path, sizeof path, "%.*s/CUESDK.log", (int)(strrchr(info.dli_fname, '/') - info.dli_fname), info.dli_fname);
        else
            strcpy(path, "CUESDK.log");
    }
    FILE *file = fopen(path, "a");
    if (!file)
        return;
    char when[32];
    time_t now = time(NULL);
    strftime(when, sizeof when, "%Y-%m-%d %H:%M:%S", localtime(&now));
    fprintf(file, "%s %s %s | states:", when, call, name ? name : "");
    for (int i = 0; i < state_count; i++)
        fprintf(file, " %s", states[i]);
    fputc('\n', file);
    fclose(file);
}

CorsairProtocolDetails CgSdkPerformProtocolHandshake(void) {
    CorsairProtocolDetails details = { "stand-in", "stand-in", 1, 1, false };
    pthread_mutex_lock(&lock);
    record("handshake", NULL);
    pthread_mutex_unlock(&lock);
    return details;
}

bool CgSdkRequestControl(int access_mode) {
    pthread_mutex_lock(&lock);
    record("control", access_mode == 0 ? "exclusive" : "shared");
    pthread_mutex_unlock(&lock);
    return true;
}

bool CgSdkSetGame(const char *name) {
    pthread_mutex_lock(&lock);
    record("game", name);
    pthread_mutex_unlock(&lock);
    return name != NULL;
}

bool CgSdkSetState(const char *name) {
    if (!name)
        return false;
    pthread_mutex_lock(&lock);
    bool known = false;
    for (int i = 0; i < state_count; i++)
        known |= strcmp(states[i], name) == 0;
    bool done = known || state_count < MAX_STATES;
    if (!known && done)
        states[state_count++] = strdup(name);
    record("set", name);
    pthread_mutex_unlock(&lock);
    return done;
}

bool CgSdkClearState(const char *name) {
    if (!name)
        return false;
    pthread_mutex_lock(&lock);
    bool found = false;
    for (int i = 0; i < state_count; i++)
        if (strcmp(states[i], name) == 0) {
            free(states[i]);
            states[i] = states[--state_count];
            found = true;
            break;
        }
    record("clear", name);
    pthread_mutex_unlock(&lock);
    return found;
}

bool CgSdkSetEvent(const char *name) {
    if (!name)
        return false;
    pthread_mutex_lock(&lock);
    record("event", name);
    pthread_mutex_unlock(&lock);
    return true;
}
