/*
 * Stand-in for the native MIN library TestLib.dll that src/MIN.cs imports. The build compiles it
 * with gcc into libTestLib.so beside the program, where Mono finds it for "TestLib.dll".
 *
 * A frame is 0xAA 0xAA 0xAA, the id, the length, the payload, the CRC-32 of id, length and
 * payload (big-endian), then 0x55. After two 0xAA in a row past the header a 0x55 is stuffed,
 * and it is dropped again on receipt. The layout of struct min_context matches MIN.min_context
 * as marshalled.
 */
#include <stdint.h>
#include <string.h>

#define HEADER_BYTE 0xAAu
#define STUFF_BYTE 0x55u
#define EOF_BYTE 0x55u

enum
{
    SEARCHING_FOR_SOF = 0,
    RECEIVING_ID,
    RECEIVING_LENGTH,
    RECEIVING_PAYLOAD,
    RECEIVING_CRC,
    RECEIVING_EOF
};

struct __attribute__((packed)) crc32_context
{
    uint32_t crc;
};

struct min_context
{
    uint8_t rx_header_bytes_seen;
    uint8_t rx_frame_state;
    uint8_t rx_frame_payload_buf[255];
    uint32_t rx_frame_checksum;
    uint8_t rx_frame_payload_bytes;
    uint8_t rx_frame_id_control;
    uint8_t rx_frame_seq; /* here: CRC bytes received so far */
    uint8_t rx_frame_length;
    struct crc32_context rx_checksum;
    struct crc32_context tx_checksum;
    uint8_t rx_control;
    uint8_t tx_header_byte_countdown; /* here: 0xAA bytes sent in a row */
    uint8_t port;
};

typedef void (*min_tx_byte_cb)(uint8_t port, uint8_t byte);
typedef void (*min_tx_finished_cb)(uint8_t port);
typedef void (*min_application_cb)(uint8_t min_id, const uint8_t *payload, uint8_t len_payload, uint8_t port);

static min_tx_byte_cb tx_byte;
static min_tx_finished_cb tx_finished;
static min_application_cb application;

void SetMinTxByteHandlerCallback(min_tx_byte_cb fn) { tx_byte = fn; }
void SetMinTxFinishedHandlerCallback(min_tx_finished_cb fn) { tx_finished = fn; }
void SetMinAppHandlerCallback(min_application_cb fn) { application = fn; }

static void crc32_init(struct crc32_context *context)
{
    context->crc = 0xFFFFFFFFu;
}

static void crc32_step(struct crc32_context *context, uint8_t byte)
{
    context->crc ^= byte;
    for (int bit = 0; bit < 8; bit++)
        context->crc = (context->crc & 1u) ? (context->crc >> 1) ^ 0xEDB88320u : context->crc >> 1;
}

static uint32_t crc32_finalize(struct crc32_context *context)
{
    return ~context->crc;
}

void min_init_context(struct min_context *self, uint8_t port)
{
    memset(self, 0, sizeof(*self));
    self->port = port;
}

static void send_raw(struct min_context *self, uint8_t byte)
{
    if (tx_byte)
        tx_byte(self->port, byte);
}

/* Sends a byte after the header, with a 0x55 stuffed after two 0xAA in a row. */
static void send_stuffed(struct min_context *self, uint8_t byte)
{
    send_raw(self, byte);
    if (byte == HEADER_BYTE)
    {
        if (++self->tx_header_byte_countdown == 2)
        {
            send_raw(self, STUFF_BYTE);
            self->tx_header_byte_countdown = 0;
        }
    }
    else
    {
        self->tx_header_byte_countdown = 0;
    }
}

static void send_counted(struct min_context *self, uint8_t byte)
{
    crc32_step(&self->tx_checksum, byte);
    send_stuffed(self, byte);
}

void min_send_frame(struct min_context *self, uint8_t min_id, const uint8_t *payload, uint8_t payload_len)
{
    send_raw(self, HEADER_BYTE);
    send_raw(self, HEADER_BYTE);
    send_raw(self, HEADER_BYTE);
    self->tx_header_byte_countdown = 0;
    crc32_init(&self->tx_checksum);
    send_counted(self, min_id);
    send_counted(self, payload_len);
    for (int i = 0; i < payload_len; i++)
        send_counted(self, payload[i]);
    uint32_t crc = crc32_finalize(&self->tx_checksum);
    send_stuffed(self, (uint8_t)(crc >> 24));
    send_stuffed(self, (uint8_t)(crc >> 16));
    send_stuffed(self, (uint8_t)(crc >> 8));
    send_stuffed(self, (uint8_t)crc);
    send_raw(self, EOF_BYTE);
    if (tx_finished)
        tx_finished(self->port);
}

static void rx_byte(struct min_context *self, uint8_t byte)
{
    /* Two header bytes in a row: a third starts a frame, a stuff byte is dropped. */
    if (self->rx_header_bytes_seen == 2)
    {
        self->rx_header_bytes_seen = 0;
        if (byte == HEADER_BYTE)
        {
            self->rx_frame_state = RECEIVING_ID;
            return;
        }
        if (byte == STUFF_BYTE)
            return;
        self->rx_frame_state = SEARCHING_FOR_SOF;
        return;
    }
    if (byte == HEADER_BYTE)
        self->rx_header_bytes_seen++;
    else
        self->rx_header_bytes_seen = 0;

    switch (self->rx_frame_state)
    {
    case RECEIVING_ID:
        self->rx_frame_id_control = byte;
        crc32_init(&self->rx_checksum);
        crc32_step(&self->rx_checksum, byte);
        self->rx_frame_state = RECEIVING_LENGTH;
        break;
    case RECEIVING_LENGTH:
        self->rx_frame_length = byte;
        self->rx_frame_payload_bytes = 0;
        crc32_step(&self->rx_checksum, byte);
        self->rx_frame_checksum = 0;
        self->rx_frame_seq = 0;
        self->rx_frame_state = byte > 0 ? RECEIVING_PAYLOAD : RECEIVING_CRC;
        break;
    case RECEIVING_PAYLOAD:
        self->rx_frame_payload_buf[self->rx_frame_payload_bytes++] = byte;
        crc32_step(&self->rx_checksum, byte);
        if (self->rx_frame_payload_bytes == self->rx_frame_length)
            self->rx_frame_state = RECEIVING_CRC;
        break;
    case RECEIVING_CRC:
        self->rx_frame_checksum = (self->rx_frame_checksum << 8) | byte;
        if (++self->rx_frame_seq == 4)
            self->rx_frame_state = self->rx_frame_checksum == crc32_finalize(&self->rx_checksum) ? RECEIVING_EOF : SEARCHING_FOR_SOF;
        break;
    case RECEIVING_EOF:
        if (byte == EOF_BYTE && application)
            application(self->rx_frame_id_control, self->rx_frame_payload_buf, self->rx_frame_length, self->port);
        self->rx_frame_state = SEARCHING_FOR_SOF;
        break;
    default:
        break;
    }
}

void min_poll(struct min_context *self, const uint8_t *buf, uint32_t buf_len)
{
    for (uint32_t i = 0; i < buf_len; i++)
        rx_byte(self, buf[i]);
}
