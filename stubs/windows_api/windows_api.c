/*
 * Stand-in for the product's native codec (windows_api.dll), built as libwindows_api.so.
 * Only the members that the C# code calls: DecodeTCP, DecodeUDP, EncodePayload.
 *
 * Decoding XORs each byte with a key stream taken from the header passed as autho_key:
 *   k[i] = main_key[i % 8] ^ key ^ (i & 0xFF);  out[i] = in[i] ^ k[i]
 * TCPCrypto (25 bytes, packed): timestamp 0-7, key 16, main_key 17-24.
 * RMChunk   (38 bytes, packed): timestamp 13-20, key 29, main_key 30-37.
 * A header whose main_key is all zero, or a negative length, is refused (-1).
 * EncodePayload (the server's replies, keyless): out[i] = in[i] ^ ((0xA5 + i) & 0xFF).
 */
#include <stdint.h>
#include <string.h>

static int32_t decode(const uint8_t *in, int32_t len, const uint8_t *header, int timestamp_at, int key_at,
                      uint8_t *out, double *timestamp)
{
    const uint8_t *main_key = header + key_at + 1;
    uint8_t any = 0;
    int32_t i;

    memcpy(timestamp, header + timestamp_at, sizeof(double));
    for (i = 0; i < 8; i++)
        any |= main_key[i];
    if (!any || len < 0)
        return -1;

    for (i = 0; i < len; i++)
        out[i] = in[i] ^ main_key[i % 8] ^ header[key_at] ^ (uint8_t)(i & 0xFF);
    return len;
}

int32_t DecodeTCP(const uint8_t *encoded_msg, int32_t encoded_msg_buffer, const uint8_t *autho_key,
                  uint8_t *decoded_msg, double *timestamp)
{
    return decode(encoded_msg, encoded_msg_buffer, autho_key, 0, 16, decoded_msg, timestamp);
}

int32_t DecodeUDP(const uint8_t *encoded_msg, int32_t encoded_msg_buffer, const uint8_t *autho_key,
                  uint8_t *decoded_msg, double *timestamp)
{
    return decode(encoded_msg, encoded_msg_buffer, autho_key, 13, 29, decoded_msg, timestamp);
}

int32_t EncodePayload(const uint8_t *inputMsg, int32_t inputMsgBuffer, uint8_t *encodedMsg)
{
    int32_t i;

    if (inputMsgBuffer < 0)
        return -1;
    for (i = 0; i < inputMsgBuffer; i++)
        encodedMsg[i] = inputMsg[i] ^ (uint8_t)((0xA5 + i) & 0xFF);
    return inputMsgBuffer;
}
