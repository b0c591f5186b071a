/* Stand-in for the array maker's native PanMsgParse library (PanMsgParse.dll). It packs and
   unpacks the device's messages as protocol buffers:
     message PanMessage { string method = 1; repeated string args = 2; repeated Person persons = 3; }
     message Person { string id = 1; bytes audio = 2; } */
#include <stdlib.h>
#include <string.h>
#include "PanMsgParse.h"

/* Each writer counts only when out is NULL, so one pass gives the size and the next the bytes. */
size_t put_varint(uint8_t *out, uint64_t value)
{
    size_t n = 0;
    do {
        uint8_t b = value & 0x7f;
        value >>= 7;
        if (value)
            b |= 0x80;
        if (out)
            out[n] = b;
        n++;
    } while (value);
    return n;
}

static size_t put_field(uint8_t *out, int field, const void *data, size_t len)
{
    size_t n = put_varint(out, (uint64_t)field << 3 | 2);
    n += put_varint(out ? out + n : NULL, len);
    if (out && len)
        memcpy(out + n, data, len);
    return n + len;
}

static size_t put_person(uint8_t *out, const Pandora__Person *person)
{
    size_t n = 0;
    if (person->id && *person->id)
        n += put_field(out, 1, person->id, strlen(person->id));
    if (person->audio.len)
        n += put_field(out ? out + n : NULL, 2, person->audio.data, person->audio.len);
    return n;
}

static size_t put_message(uint8_t *out, const Pandora__PanMessage *message)
{
    size_t n = 0;
    uint32_t i;
    if (message->method && *message->method)
        n += put_field(out, 1, message->method, strlen(message->method));
    for (i = 0; i < message->n_args; i++)
        n += put_field(out ? out + n : NULL, 2, message->args[i], strlen(message->args[i]));
    for (i = 0; i < message->n_persons; i++) {
        size_t len = put_person(NULL, message->persons[i]);
        n += put_varint(out ? out + n : NULL, 3 << 3 | 2);
        n += put_varint(out ? out + n : NULL, len);
        if (out)
            put_person(out + n, message->persons[i]);
        n += len;
    }
    return n;
}

int get_varint(const uint8_t **p, const uint8_t *end, uint64_t *value)
{
    int shift;
    *value = 0;
    for (shift = 0; *p < end && shift < 64; shift += 7) {
        uint8_t b = *(*p)++;
        *value |= (uint64_t)(b & 0x7f) << shift;
        if (!(b & 0x80))
            return 1;
    }
    return 0;
}

/* Reads one field: its number and, for a length-delimited one, its bytes. Returns the wire
   type, or -1 when the input runs out or the wire type is unknown. */
static int get_field(const uint8_t **p, const uint8_t *end, uint64_t *field, const uint8_t **data, size_t *len)
{
    uint64_t key, value;
    if (!get_varint(p, end, &key))
        return -1;
    *field = key >> 3;
    switch (key & 7) {
    case 0:
        return get_varint(p, end, &value) ? 0 : -1;
    case 1:
    case 5:
        value = (key & 7) == 1 ? 8 : 4;
        break;
    case 2:
        if (!get_varint(p, end, &value))
            return -1;
        break;
    default:
        return -1;
    }
    if (value > (uint64_t)(end - *p))
        return -1;
    *data = *p;
    *len = value;
    *p += value;
    return key & 7;
}

static char *copy_string(const uint8_t *data, size_t len)
{
    char *s = malloc(len + 1);
    if (len)
        memcpy(s, data, len);
    s[len] = 0;
    return s;
}

static void free_person(Pandora__Person *person)
{
    if (!person)
        return;
    free(person->id);
    free(person->audio.data);
    free(person);
}

static Pandora__Person *get_person(const uint8_t *p, const uint8_t *end)
{
    Pandora__Person *person = calloc(1, sizeof *person);
    while (p < end) {
        uint64_t field;
        const uint8_t *data;
        size_t len;
        int type = get_field(&p, end, &field, &data, &len);
        if (type < 0 || ((field == 1 || field == 2) && type != 2)) {
            free_person(person);
            return NULL;
        }
        if (field == 1) {
            free(person->id);
            person->id = copy_string(data, len);
        } else if (field == 2) {
            free(person->audio.data);
            person->audio.data = malloc(len ? len : 1);
            memcpy(person->audio.data, data, len);
            person->audio.len = (uint32_t)len;
        }
    }
    if (!person->id)
        person->id = copy_string(NULL, 0);
    return person;
}

void pandora__pan_message__init(Pandora__PanMessage *message)
{
    memset(message, 0, sizeof *message);
}

uint32_t pandora__pan_message__get_packed_size(const Pandora__PanMessage *message)
{
    return (uint32_t)put_message(NULL, message);
}

uint32_t pandora__pan_message__pack(const Pandora__PanMessage *message, uint8_t *out)
{
    return (uint32_t)put_message(out, message);
}

Pandora__PanMessage *pandora__pan_message__unpack(void *allocator, uint32_t len, const uint8_t *data)
{
    const uint8_t *p = data, *end = data + len;
    Pandora__PanMessage *message = calloc(1, sizeof *message);
    (void)allocator;
    while (p < end) {
        uint64_t field;
        const uint8_t *value;
        size_t value_len;
        int type = get_field(&p, end, &field, &value, &value_len);
        if (type < 0 || (field >= 1 && field <= 3 && type != 2)) {
            pandora__pan_message__free_unpacked(message, NULL);
            return NULL;
        }
        if (field == 1) {
            free(message->method);
            message->method = copy_string(value, value_len);
        } else if (field == 2) {
            message->args = realloc(message->args, (message->n_args + 1) * sizeof *message->args);
            message->args[message->n_args++] = copy_string(value, value_len);
        } else if (field == 3) {
            Pandora__Person *person = get_person(value, value + value_len);
            if (!person) {
                pandora__pan_message__free_unpacked(message, NULL);
                return NULL;
            }
            message->persons = realloc(message->persons, (message->n_persons + 1) * sizeof *message->persons);
            message->persons[message->n_persons++] = person;
        }
    }
    if (!message->method)
        message->method = copy_string(NULL, 0);
    return message;
}

void pandora__pan_message__free_unpacked(Pandora__PanMessage *message, void *allocator)
{
    uint32_t i;
    (void)allocator;
    if (!message)
        return;
    free(message->method);
    for (i = 0; i < message->n_args; i++)
        free(message->args[i]);
    free(message->args);
    for (i = 0; i < message->n_persons; i++)
        free_person(message->persons[i]);
    free(message->persons);
    free(message);
}
