/* Stand-in for the vendor's native scan library DeviceProvisionToolLib.dll: ScanDevice reports
 * the devices of the devices file (STUB_DEVICES_FILE, else stubs/devices.txt beside this
 * source), each port 8443; Device_FreeData frees the array. Built with gcc by ./run.sh. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* Same fields, sizes and order as DeviceListUCO.Device (PlatformListData.cs). */
typedef struct {
    char firmwarVersion[33];
    char ip[16];
    int port;
    char mac[13];
    char model[41];
    char sn[17];
} Device;

#ifndef DEVICES_FILE
#define DEVICES_FILE STUBS_DIR "/devices.txt"
#endif

static void copy(char *to, size_t size, const char *from)
{
    strncpy(to, from, size - 1);
    to[size - 1] = '\0';
}

void ScanDevice(int *newlength, Device **ptr, int timeout)
{
    const char *path = getenv("STUB_DEVICES_FILE");
    FILE *file = fopen(path && *path ? path : DEVICES_FILE, "r");
    char line[512], mac[64], ip[64], model[64], sn[64], firmware[64];
    int count = 0, capacity = 8;
    Device *devices = calloc(capacity, sizeof(Device));

    (void)timeout;
    while (file && fgets(line, sizeof line, file)) {
        if (line[0] == '#' || sscanf(line, "%63s %63s %63s %63s %63s", mac, ip, model, sn, firmware) != 5)
            continue;
        if (count == capacity)
            devices = realloc(devices, (capacity *= 2) * sizeof(Device));
        memset(&devices[count], 0, sizeof(Device));
        copy(devices[count].firmwarVersion, sizeof devices[count].firmwarVersion, firmware);
        copy(devices[count].ip, sizeof devices[count].ip, ip);
        devices[count].port = 8443;
        copy(devices[count].mac, sizeof devices[count].mac, mac);
        copy(devices[count].model, sizeof devices[count].model, model);
        copy(devices[count].sn, sizeof devices[count].sn, sn);
        count++;
    }
    if (file)
        fclose(file);
    *newlength = count;
    *ptr = devices;
}

void Device_FreeData(Device *ptr)
{
    free(ptr);
}
