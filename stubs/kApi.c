/* Stand-in for the sensor SDK's kApi.dll, built as libkApi.dll.so: parses IPv4 text for the program. */
#include <string.h>
#include <arpa/inet.h>
#include "kApi.h"

/* The program's kStatus values. */
#define kOK 1
#define kERROR_PARAMETER -997

int32_t kIpAddress_Parse(kIpAddress* address, const char* text)
{
    kIpAddress parsed = { 4, { 0 } };

    if (text == NULL || inet_pton(AF_INET, text, parsed.address) != 1)
    {
        return kERROR_PARAMETER;
    }
    *address = parsed;
    return kOK;
}
