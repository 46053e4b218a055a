/*
 * Plain stand-in of the plug-in's native helper (ProjectInterchangeHelper.dll), with only what a
 * command reaches: GetTrackChannels. A RIFF WAVE file gives one sub-track holding all of its
 * channels; any other file gives -1, a layout the callers treat as unreadable.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#define MAX_PATH_CHARS 4096

/* The path arrives as null-terminated UTF-16 code units; it is converted to UTF-8. */
static int path_from_utf16(const uint16_t *in, char *out, size_t size)
{
    size_t len = 0;
    for (int i = 0; i < MAX_PATH_CHARS && in[i] != 0; i++) {
        uint32_t c = in[i];
        if (c >= 0xD800 && c <= 0xDBFF && in[i + 1] >= 0xDC00 && in[i + 1] <= 0xDFFF) {
            c = 0x10000 + ((c - 0xD800) << 10) + (in[i + 1] - 0xDC00);
            i++;
        }
        char buf[4];
        size_t k = c < 0x80 ? 1 : c < 0x800 ? 2 : c < 0x10000 ? 3 : 4;
        if (k == 1) buf[0] = (char)c;
        else if (k == 2) { buf[0] = 0xC0 | (c >> 6); buf[1] = 0x80 | (c & 0x3F); }
        else if (k == 3) { buf[0] = 0xE0 | (c >> 12); buf[1] = 0x80 | ((c >> 6) & 0x3F); buf[2] = 0x80 | (c & 0x3F); }
        else { buf[0] = 0xF0 | (c >> 18); buf[1] = 0x80 | ((c >> 12) & 0x3F); buf[2] = 0x80 | ((c >> 6) & 0x3F); buf[3] = 0x80 | (c & 0x3F); }
        if (len + k + 1 > size) break;
        memcpy(out + len, buf, k);
        len += k;
    }
    out[len] = 0;
    return len > 0;
}

static uint32_t le32(const unsigned char *p) { return p[0] | (p[1] << 8) | (p[2] << 16) | ((uint32_t)p[3] << 24); }

int GetTrackChannels(const uint16_t *path, int *channels)
{
    char file[MAX_PATH_CHARS * 4];
    unsigned char header[12], chunk[8], fmt[16];
    if (!path_from_utf16(path, file, sizeof file)) return -1;
    FILE *f = fopen(file, "rb");
    if (!f) return -1;
    int result = -1;
    if (fread(header, 1, 12, f) == 12 && !memcmp(header, "RIFF", 4) && !memcmp(header + 8, "WAVE", 4)) {
        while (fread(chunk, 1, 8, f) == 8) {
            uint32_t size = le32(chunk + 4);
            if (!memcmp(chunk, "fmt ", 4)) {
                if (size >= 16 && fread(fmt, 1, 16, f) == 16) {
                    channels[0] = fmt[2] | (fmt[3] << 8);
                    result = 1;
                }
                break;
            }
            if (fseek(f, size + (size & 1), SEEK_CUR) != 0) break;
        }
    }
    fclose(f);
    return result;
}
