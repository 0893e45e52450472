/*
 * Stand-in for rdal.dll, the resource store (Real Database Abstraction Layer), which cannot be had.
 * A small working replacement: each resource is stored as a file named by its id below the root folder
 * given to RD_Initialize, and RD_getResourceNames lists the ids below a path as NUL-separated names.
 */
#include <dirent.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef struct {
    int size;
    unsigned char *p_data;
} mem_pt;

static char *root = NULL;
static mem_pt lastResult = { 0, NULL };

static void freeLastResult(void)
{
    free(lastResult.p_data);
    lastResult.p_data = NULL;
    lastResult.size = 0;
}

static char *pathOf(const char *id)
{
    char *path;
    if (root == NULL || id == NULL || strstr(id, "..") != NULL)
        return NULL;
    path = malloc(strlen(root) + strlen(id) + 2);
    if (path != NULL)
        sprintf(path, "%s/%s", root, id);
    return path;
}

int RD_Initialize(const char *rootDir, uint32_t cacheSize)
{
    struct stat info;
    if (rootDir == NULL || (mkdir(rootDir, 0755) != 0 && errno != EEXIST) || stat(rootDir, &info) != 0 || !S_ISDIR(info.st_mode))
        return -1;
    free(root);
    root = strdup(rootDir);
    return root == NULL ? -1 : 0;
}

int RD_Kill(void)
{
    freeLastResult();
    free(root);
    root = NULL;
    return 0;
}

int RD_addResource(const char *id, const unsigned char *data, uint64_t size)
{
    char *path = pathOf(id), *slash;
    FILE *file;
    int ok;
    if (path == NULL)
        return -1;
    /* make the folders of the id */
    for (slash = strchr(path + strlen(root) + 1, '/'); slash != NULL; slash = strchr(slash + 1, '/')) {
        *slash = 0;
        mkdir(path, 0755);
        *slash = '/';
    }
    file = fopen(path, "wb");
    free(path);
    if (file == NULL)
        return -1;
    ok = size == 0 || fwrite(data, 1, size, file) == size;
    return fclose(file) == 0 && ok ? 0 : -1;
}

mem_pt RD_getResource(const char *id)
{
    char *path = pathOf(id);
    FILE *file = path == NULL ? NULL : fopen(path, "rb");
    long size;
    freeLastResult();
    free(path);
    if (file == NULL)
        return lastResult;
    if (fseek(file, 0, SEEK_END) == 0 && (size = ftell(file)) >= 0 && fseek(file, 0, SEEK_SET) == 0
        && (lastResult.p_data = malloc(size + 1)) != NULL && fread(lastResult.p_data, 1, size, file) == (size_t)size)
        lastResult.size = (int)size;
    else
        freeLastResult();
    fclose(file);
    return lastResult;
}

static void appendNames(const char *folder, const char *prefix)
{
    DIR *dir = opendir(folder);
    struct dirent *entry;
    if (dir == NULL)
        return;
    while ((entry = readdir(dir)) != NULL) {
        char *path, *id;
        struct stat info;
        if (strcmp(entry->d_name, ".") == 0 || strcmp(entry->d_name, "..") == 0)
            continue;
        path = malloc(strlen(folder) + strlen(entry->d_name) + 2);
        id = malloc(strlen(prefix) + strlen(entry->d_name) + 2);
        sprintf(path, "%s/%s", folder, entry->d_name);
        sprintf(id, "%s%s%s", prefix, *prefix ? "/" : "", entry->d_name);
        if (stat(path, &info) == 0) {
            if (S_ISDIR(info.st_mode))
                appendNames(path, id);
            else {
                int length = (int)strlen(id) + 1;
                unsigned char *data = realloc(lastResult.p_data, lastResult.size + length);
                if (data != NULL) {
                    memcpy(data + lastResult.size, id, length);
                    lastResult.p_data = data;
                    lastResult.size += length;
                }
            }
        }
        free(path);
        free(id);
    }
    closedir(dir);
}

/* ids of the resources below resourcePath (all of them for NULL) */
mem_pt RD_getResourceNames(const char *resourcePath)
{
    char *folder;
    freeLastResult();
    if (resourcePath == NULL || *resourcePath == 0) {
        if (root != NULL)
            appendNames(root, "");
        return lastResult;
    }
    folder = pathOf(resourcePath);
    if (folder != NULL)
        appendNames(folder, resourcePath);
    free(folder);
    return lastResult;
}
