/* Stand-in for the sensor SDK's kApi.dll: the one type and call that ReceiveMeasurement uses. */
#ifndef KAPI_H
#define KAPI_H

#include <stdint.h>

/* The layout of the program's `address` struct. */
typedef struct
{
    int32_t version;
    uint8_t address[16];
} kIpAddress;

int32_t kIpAddress_Parse(kIpAddress* address, const char* text);

#endif
