/*
 * Stand-in for the sensor SDK's GoSdk.dll, built as libGoSdk.dll.so, and for the sensor itself.
 * It holds only the calls that ReceiveMeasurement makes. The sensor is read from the text file that
 * the environment variable GOSDK_SENSOR names: its first line is the IPv4 address the sensor answers
 * at; every later line is one message of the one batch the sensor sends once data is enabled and
 * started:
 *   stamp F T E [F T E ...]          frame index, time stamp and encoder value of each stamp
 *   measurement ID V D [V D ...]     the message's ID, then value and decision of each measurement
 * No socket is opened.
 */
#define _POSIX_C_SOURCE 200809L
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include "kApi.h"

/* The program's kStatus values. */
#define kOK 1
#define kERROR_NOT_FOUND -999
#define kERROR_TIMEOUT -993

/* The program's GoDataMessageTypes values. */
#define GO_DATA_MESSAGE_TYPE_STAMP 0
#define GO_DATA_MESSAGE_TYPE_MEASUREMENT 10

/* The layouts of the program's GoStamp and GoMeasurementData structs. */
typedef struct
{
    uint64_t frameIndex;
    uint64_t timestamp;
    int64_t encoder;
    int64_t encoderAtZ;
    uint64_t reserved;
} GoStamp;

typedef struct
{
    double value;
    int8_t decision;
} GoMeasurementData;

typedef struct
{
    int32_t type;
    uint16_t id;
    uint32_t count;
    void* items;
} GoMsg;

typedef struct
{
    int kind;
    uint32_t count;
    GoMsg* messages;
} GoDataSet;

typedef struct
{
    int connected;
    GoDataSet batch;
} GoSensor;

enum { KIND_ASSEMBLY = 1, KIND_SYSTEM, KIND_DATASET };

typedef struct
{
    int kind;
    GoSensor* sensor;
    int dataEnabled;
    int started;
} GoSystem;

static void* NewObject(size_t size, int kind)
{
    int* object = calloc(1, size);

    *object = kind;
    return object;
}

static void FreeBatch(GoDataSet* batch)
{
    for (uint32_t i = 0; i < batch->count; ++i)
    {
        free(batch->messages[i].items);
    }
    free(batch->messages);
}

static void FreeSensor(GoSensor* sensor)
{
    if (sensor == NULL)
    {
        return;
    }
    FreeBatch(&sensor->batch);
    free(sensor);
}

#define SPACES " \t\r\n"

/* The next word of the line strtok reads, "0" when the line has no more. */
static const char* NextWord(void)
{
    const char* word = strtok(NULL, SPACES);

    return word != NULL ? word : "0";
}

/* Reads one line into a new message: a stamp message takes three numbers a stamp, a measurement
 * message its ID and then two numbers a measurement. Any other line is no message. */
static int ParseMessage(char* line, GoMsg* msg)
{
    char* word = strtok(line, SPACES);
    int stamp = word != NULL && strcmp(word, "stamp") == 0;

    if (!stamp && (word == NULL || strcmp(word, "measurement") != 0))
    {
        return 0;
    }
    memset(msg, 0, sizeof(*msg));
    msg->type = stamp ? GO_DATA_MESSAGE_TYPE_STAMP : GO_DATA_MESSAGE_TYPE_MEASUREMENT;
    msg->id = stamp ? 0 : (uint16_t)strtoul(NextWord(), NULL, 10);
    while ((word = strtok(NULL, SPACES)) != NULL)
    {
        if (stamp)
        {
            GoStamp s = { strtoull(word, NULL, 10), 0, 0, 0, 0 };

            s.timestamp = strtoull(NextWord(), NULL, 10);
            s.encoder = strtoll(NextWord(), NULL, 10);
            msg->items = realloc(msg->items, (msg->count + 1) * sizeof(s));
            ((GoStamp*)msg->items)[msg->count++] = s;
        }
        else
        {
            GoMeasurementData m = { strtod(word, NULL), 0 };

            m.decision = (int8_t)strtol(NextWord(), NULL, 10);
            msg->items = realloc(msg->items, (msg->count + 1) * sizeof(m));
            ((GoMeasurementData*)msg->items)[msg->count++] = m;
        }
    }
    return 1;
}

/* Reads the sensor file; NULL when it can't be read or the sensor answers at another address. */
static GoSensor* ReadSensor(const kIpAddress* address)
{
    const char* path = getenv("GOSDK_SENSOR");
    FILE* file = path != NULL ? fopen(path, "r") : NULL;
    char* line = NULL;
    size_t capacity = 0;
    kIpAddress own;
    GoSensor* sensor = NULL;
    GoMsg msg;

    if (file == NULL)
    {
        return NULL;
    }
    if (getline(&line, &capacity, file) > 0 && kIpAddress_Parse(&own, strtok(line, SPACES)) == kOK
        && memcmp(&own, address, sizeof(own)) == 0)
    {
        sensor = calloc(1, sizeof(GoSensor));
        while (getline(&line, &capacity, file) > 0)
        {
            if (ParseMessage(line, &msg))
            {
                sensor->batch.messages = realloc(sensor->batch.messages, (sensor->batch.count + 1) * sizeof(GoMsg));
                sensor->batch.messages[sensor->batch.count++] = msg;
            }
        }
    }
    free(line);
    fclose(file);
    return sensor;
}

int32_t GoSdk_Construct(void** assembly)
{
    *assembly = NewObject(sizeof(int), KIND_ASSEMBLY);
    return kOK;
}

int32_t GoSystem_Construct(GoSystem** system, void* allocator)
{
    (void)allocator;
    *system = NewObject(sizeof(GoSystem), KIND_SYSTEM);
    return kOK;
}

int32_t GoSystem_FindSensorByIpAddress(GoSystem* system, const kIpAddress* address, GoSensor** sensor)
{
    GoSensor* found = ReadSensor(address);

    if (found == NULL)
    {
        return kERROR_NOT_FOUND;
    }
    FreeSensor(system->sensor);
    system->sensor = found;
    *sensor = found;
    return kOK;
}

int32_t GoSensor_Connect(GoSensor* sensor)
{
    sensor->connected = 1;
    return kOK;
}

int32_t GoSystem_EnableData(GoSystem* system, int32_t enable)
{
    system->dataEnabled = enable;
    return kOK;
}

int32_t GoSystem_Start(GoSystem* system)
{
    system->started = 1;
    return kOK;
}

int32_t GoSystem_Stop(GoSystem* system)
{
    system->started = 0;
    return kOK;
}

/* Hands the sensor's one batch to the caller, who destroys it; with nothing to deliver, waits the
 * timeout (in microseconds). */
int32_t GoSystem_ReceiveData(GoSystem* system, GoDataSet** data, uint64_t timeout)
{
    GoSensor* sensor = system->sensor;

    if (sensor != NULL && sensor->connected && system->dataEnabled && system->started
        && sensor->batch.count > 0)
    {
        *data = NewObject(sizeof(GoDataSet), KIND_DATASET);
        (*data)->count = sensor->batch.count;
        (*data)->messages = sensor->batch.messages;
        memset(&sensor->batch, 0, sizeof(sensor->batch));
        return kOK;
    }
    struct timespec wait = { (time_t)(timeout / 1000000), (long)(timeout % 1000000) * 1000 };
    nanosleep(&wait, NULL);
    return kERROR_TIMEOUT;
}

uint32_t GoDataSet_Count(const GoDataSet* dataset)
{
    return dataset->count;
}

GoMsg* GoDataSet_At(GoDataSet* dataset, uint32_t index)
{
    return index < dataset->count ? &dataset->messages[index] : NULL;
}

int32_t GoDataMsg_Type(const GoMsg* msg)
{
    return msg->type;
}

uint32_t GoStampMsg_Count(const GoMsg* msg)
{
    return msg->count;
}

GoStamp* GoStampMsg_At(GoMsg* msg, uint32_t index)
{
    return index < msg->count ? (GoStamp*)msg->items + index : NULL;
}

uint32_t GoMeasurementMsg_Count(const GoMsg* msg)
{
    return msg->count;
}

uint16_t GoMeasurementMsg_Id(const GoMsg* msg)
{
    return msg->id;
}

GoMeasurementData* GoMeasurementMsg_At(GoMsg* msg, uint32_t index)
{
    return index < msg->count ? (GoMeasurementData*)msg->items + index : NULL;
}

/* Releases the object and what it owns: a system its sensor, a received data set its messages. */
int32_t GoDestroy(void* object)
{
    if (object != NULL && *(int*)object == KIND_SYSTEM)
    {
        FreeSensor(((GoSystem*)object)->sensor);
    }
    else if (object != NULL && *(int*)object == KIND_DATASET)
    {
        FreeBatch(object);
    }
    free(object);
    return kOK;
}
