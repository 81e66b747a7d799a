/* Stand-in for the Tolk screen-reader library: the exports TolkSpeech binds. Strings arrive as
   UTF-16; Tolk_Output writes one UTF-8 line per call (prefixed "SPEAK! " when it interrupts, else "SPEAK  ") to the file
   named by TOLK_LOG, else to standard output; Tolk_Silence writes a line too. */
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

static bool loaded;
static const uint16_t reader[] = { 'S', 't', 'a', 'n', 'd', '-', 'i', 'n', 0 };

static void write_line(const char *prefix, const uint16_t *text)
{
    const char *path = getenv("TOLK_LOG");
    FILE *out = path && *path ? fopen(path, "a") : stdout;
    if (!out) return;
    fputs(prefix, out);
    for (; text && *text; text++) {
        uint32_t c = *text;
        if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++text - 0xDC00);
        if (c == '\n') { fputs("\\n", out); continue; }
        if (c < 0x80) fputc((int)c, out);
        else if (c < 0x800) { fputc(0xC0 | (c >> 6), out); fputc(0x80 | (c & 0x3F), out); }
        else if (c < 0x10000) { fputc(0xE0 | (c >> 12), out); fputc(0x80 | ((c >> 6) & 0x3F), out); fputc(0x80 | (c & 0x3F), out); }
        else { fputc(0xF0 | (c >> 18), out); fputc(0x80 | ((c >> 12) & 0x3F), out); fputc(0x80 | ((c >> 6) & 0x3F), out); fputc(0x80 | (c & 0x3F), out); }
    }
    fputc('\n', out);
    if (out == stdout) fflush(out); else fclose(out);
}

void Tolk_Load(void) { loaded = true; }
void Tolk_Unload(void) { loaded = false; }
bool Tolk_IsLoaded(void) { return loaded; }
bool Tolk_HasSpeech(void) { return loaded; }
const uint16_t *Tolk_DetectScreenReader(void) { return loaded ? reader : NULL; }
bool Tolk_Output(const uint16_t *text, bool interrupt)
{
    if (!loaded) return false;
    write_line(interrupt ? "SPEAK! " : "SPEAK  ", text);
    return true;
}
bool Tolk_Silence(void)
{
    if (!loaded) return false;
    write_line("SILENCE", NULL);
    return true;
}
