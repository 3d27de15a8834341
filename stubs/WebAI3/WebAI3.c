/*
 * Stand-in for the native WebAI3.dll the program loads (BufferTools.WebAiNative). Only what a
 * run needs:
 *   f3  seals a 64-byte USB packet: byte 63 becomes the seal of bytes 0..62;
 *   f4  checks a packet: 1 when byte 63 is the seal of bytes 0..62, else 0; the bytes stay;
 *   the programmer stand-in (stubs/WinUSBNet) seals and checks with the same two exports.
 *   f2 and f5 stand for the decoding of data the program keeps hidden; they decode nothing:
 *   f2 leaves the buffer as it is, f5 returns 0 and writes nothing. fp does nothing.
 */
#include <stdint.h>

#if defined(_WIN32)
#define EXPORT __declspec(dllexport)
#else
#define EXPORT __attribute__((visibility("default")))
#endif

#define PACKET_SIZE 64

/* Sum of bytes 0..62 from 0x5A, with each step rotated so swapped bytes change it. */
static uint8_t seal(const uint8_t *packet)
{
    uint8_t s = 0x5A;
    for (int i = 0; i < PACKET_SIZE - 1; i++)
        s = (uint8_t)(((s << 1) | (s >> 7)) + packet[i]);
    return s;
}

EXPORT void f3(uint8_t *packet)
{
    packet[PACKET_SIZE - 1] = seal(packet);
}

EXPORT uint8_t f4(uint8_t *packet)
{
    return packet[PACKET_SIZE - 1] == seal(packet) ? 1 : 0;
}

EXPORT void f2(uint8_t *buffer, int size)
{
    (void)buffer;
    (void)size;
}

EXPORT int f5(const char *name, uint8_t *out, int size)
{
    (void)name;
    (void)out;
    (void)size;
    return 0;
}

EXPORT void fp(uint8_t *buffer)
{
    (void)buffer;
}
