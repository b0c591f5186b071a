/* Stand-in for the array maker's native PanMsgParse library: the message layout that
   src/ProtoAPI.cs marshals and the five calls that src/PandoraServer.cs imports. */
#ifndef PANMSGPARSE_H
#define PANMSGPARSE_H
#include <stddef.h>
#include <stdint.h>

typedef struct {
    unsigned char header[12];
    char *id;
    struct { uint32_t len; uint8_t *data; } audio;
} Pandora__Person;

typedef struct {
    unsigned char header[12];
    char *method;
    uint32_t n_args;
    char **args;
    uint32_t n_persons;
    Pandora__Person **persons;
} Pandora__PanMessage;

void pandora__pan_message__init(Pandora__PanMessage *message);
uint32_t pandora__pan_message__get_packed_size(const Pandora__PanMessage *message);
uint32_t pandora__pan_message__pack(const Pandora__PanMessage *message, uint8_t *out);
Pandora__PanMessage *pandora__pan_message__unpack(void *allocator, uint32_t len, const uint8_t *data);
void pandora__pan_message__free_unpacked(Pandora__PanMessage *message, void *allocator);
/* The varint helpers, shared with the device stand-in for its length prefixes. */
size_t put_varint(uint8_t *out, uint64_t value);
int get_varint(const uint8_t **p, const uint8_t *end, uint64_t *value);
#endif
