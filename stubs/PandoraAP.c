/* Stand-in for the array's helper program PandoraAP.exe, not a rebuilt device. The array's sound
   comes from the files <angle>.wav (16 kHz mono 16-bit PCM) in the working directory, each the
   voice of a speaker standing at that angle in whole degrees. It connects to YJASR's server on
   127.0.0.1:8877, answers Check, Config and Start with Feedback, then streams each configured
   channel's mix as AsrRequest every 100 ms until Shutdown or the connection closes. */
#include <arpa/inet.h>
#include <dirent.h>
#include <poll.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>
#include "PanMsgParse.h"

#define TICK_MS 100
#define FRAME_SAMPLES 1600
#define MAX_SPEAKERS 360
#define MAX_CHANNELS 16

typedef struct { int angle; int16_t *samples; size_t count; } Speaker;

static Speaker speakers[MAX_SPEAKERS];
static int n_speakers;
static int sector_start[MAX_CHANNELS], sector_width[MAX_CHANNELS];
static int n_channels;
static const char *pending[8];
static int n_pending;
static int sock;

static void queue(const char *step)
{
    if (n_pending < 8)
        pending[n_pending++] = step;
}

static int16_t *read_wav(const char *name, size_t *count)
{
    FILE *f = fopen(name, "rb");
    unsigned char head[12], chunk[8];
    int16_t *samples = NULL;
    if (!f)
        return NULL;
    if (fread(head, 1, 12, f) == 12 && !memcmp(head, "RIFF", 4) && !memcmp(head + 8, "WAVE", 4)) {
        while (fread(chunk, 1, 8, f) == 8) {
            uint32_t size = chunk[4] | chunk[5] << 8 | chunk[6] << 16 | (uint32_t)chunk[7] << 24;
            if (memcmp(chunk, "data", 4)) {
                fseek(f, size + (size & 1), SEEK_CUR);
                continue;
            }
            unsigned char *bytes = malloc(size ? size : 1);
            size_t got = fread(bytes, 1, size, f) / 2, i;
            samples = malloc((got ? got : 1) * sizeof *samples);
            for (i = 0; i < got; i++)
                samples[i] = (int16_t)(bytes[2 * i] | bytes[2 * i + 1] << 8);
            *count = got;
            free(bytes);
            break;
        }
    }
    fclose(f);
    return samples;
}

static void load_speakers(void)
{
    DIR *dir = opendir(".");
    struct dirent *entry;
    while (dir && (entry = readdir(dir)) && n_speakers < MAX_SPEAKERS) {
        int angle, end = 0;
        Speaker *s = &speakers[n_speakers];
        if (sscanf(entry->d_name, "%d.wav%n", &angle, &end) != 1 || entry->d_name[end] || angle < 0 || angle > 359)
            continue;
        s->angle = angle;
        if ((s->samples = read_wav(entry->d_name, &s->count)))
            n_speakers++;
    }
    if (dir)
        closedir(dir);
}

/* Each message goes out as its varint length and body in one send. */
static void send_message(Pandora__PanMessage *message)
{
    uint32_t size = pandora__pan_message__get_packed_size(message);
    uint8_t *buf = malloc(size + 10);
    size_t n = put_varint(buf, size);
    pandora__pan_message__pack(message, buf + n);
    if (send(sock, buf, n + size, MSG_NOSIGNAL) != (ssize_t)(n + size))
        exit(1);
    free(buf);
}

static void send_feedback(const char *step, const char *ok)
{
    Pandora__PanMessage message;
    char *args[2] = { (char *)step, (char *)ok };
    pandora__pan_message__init(&message);
    message.method = "Feedback";
    message.n_args = 2;
    message.args = args;
    send_message(&message);
}

/* One person per channel: the next frame of the sum of the speakers in its sector. */
static void send_audio(size_t position)
{
    Pandora__PanMessage message;
    Pandora__Person persons[MAX_CHANNELS], *list[MAX_CHANNELS];
    uint8_t audio[MAX_CHANNELS][FRAME_SAMPLES * 2];
    char ids[MAX_CHANNELS][8];
    int c, s, i;
    pandora__pan_message__init(&message);
    message.method = "AsrRequest";
    message.n_persons = n_channels;
    message.persons = list;
    for (c = 0; c < n_channels; c++) {
        for (i = 0; i < FRAME_SAMPLES; i++) {
            int sum = 0;
            for (s = 0; s < n_speakers; s++) {
                Speaker *sp = &speakers[s];
                if (sp->angle >= sector_start[c] && sp->angle < sector_start[c] + sector_width[c] && position + i < sp->count)
                    sum += sp->samples[position + i];
            }
            sum = sum > 32767 ? 32767 : sum < -32768 ? -32768 : sum;
            audio[c][2 * i] = (uint8_t)(sum & 0xff);
            audio[c][2 * i + 1] = (uint8_t)((sum >> 8) & 0xff);
        }
        memset(&persons[c], 0, sizeof persons[c]);
        snprintf(ids[c], sizeof ids[c], "%d", c);
        persons[c].id = ids[c];
        persons[c].audio.len = sizeof audio[c];
        persons[c].audio.data = audio[c];
        list[c] = &persons[c];
    }
    send_message(&message);
}

static void handle(Pandora__PanMessage *message)
{
    uint32_t i;
    if (!strcmp(message->method, "Config")) {
        n_channels = 0;
        for (i = 0; i < message->n_args && n_channels < MAX_CHANNELS; i++)
            if (sscanf(message->args[i], "a-%d-%d", &sector_start[n_channels], &sector_width[n_channels]) == 2)
                n_channels++;
        queue("Config");
    } else if (!strcmp(message->method, "Start")) {
        queue("Start");
    } else if (!strcmp(message->method, "Shutdown")) {
        exit(0);
    }
}

static long now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000L + ts.tv_nsec / 1000000;
}

int main(void)
{
    struct sockaddr_in addr;
    uint8_t *in = NULL;
    size_t in_len = 0, position = 0;
    int tries, streaming = 0;
    long next_tick;

    load_speakers();
    memset(&addr, 0, sizeof addr);
    addr.sin_family = AF_INET;
    addr.sin_port = htons(8877);
    addr.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    for (tries = 0;; tries++) {
        sock = socket(AF_INET, SOCK_STREAM, 0);
        if (connect(sock, (struct sockaddr *)&addr, sizeof addr) == 0)
            break;
        close(sock);
        if (tries == 50)
            return 1;
        usleep(TICK_MS * 1000);
    }
    queue("Check");
    next_tick = now_ms();
    for (;;) {
        struct pollfd pfd = { sock, POLLIN, 0 };
        long wait = next_tick - now_ms();
        if (poll(&pfd, 1, wait > 0 ? (int)wait : 0) > 0) {
            uint8_t buf[4096];
            ssize_t got = recv(sock, buf, sizeof buf, 0);
            if (got <= 0)
                return 0;
            in = realloc(in, in_len + got);
            memcpy(in + in_len, buf, got);
            in_len += got;
            /* Several messages may arrive in one read: take each whole one by its varint length. */
            for (;;) {
                const uint8_t *body = in;
                uint64_t len;
                if (!get_varint(&body, in + in_len, &len) || (uint64_t)(in + in_len - body) < len)
                    break;
                Pandora__PanMessage *message = pandora__pan_message__unpack(NULL, (uint32_t)len, body);
                if (message)
                    handle(message);
                pandora__pan_message__free_unpacked(message, NULL);
                size_t used = (size_t)(body - in) + len;
                memmove(in, in + used, in_len - used);
                in_len -= used;
            }
            continue;
        }
        next_tick += TICK_MS;
        /* At most one message a tick, so the server takes each receive as one message. */
        if (n_pending) {
            const char *step = pending[0];
            if (!strcmp(step, "Check"))
                send_feedback(step, n_speakers ? "1" : "0");
            else
                send_feedback(step, "1");
            memmove(pending, pending + 1, --n_pending * sizeof *pending);
            if (!strcmp(step, "Start"))
                streaming = 1;
        } else if (streaming) {
            send_audio(position);
            position += FRAME_SAMPLES;
        }
    }
}
