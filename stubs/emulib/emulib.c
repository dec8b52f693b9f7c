/*
 * stubs/emulib: a plain stand-in for the chip emulator library emulib (YM2413 OPLL and Y8950 OPL
 * with ADPCM), which is a device emulator and is not rebuilt here. It is not an emulation of
 * the chips: each voice is a plain sine tone or a decaying noise burst, computed from the
 * registers that src/MBM writes, so that the player's engines can run and be heard off Windows.
 * On Windows the real emulib.dll is put beside the program instead.
 *
 * Only the functions that src/Native/EmuLib.cs calls are here, with its signatures.
 * Voice indices: 0-8 the FM channels; OPLL 9-13 the rhythm drums (BD 9, HH 10, SD 11, TOM 12,
 * CYM 13); OPL 6-8 its rhythm drums (BD 6, SD and HH 7, TOM and CYM 8), 9-15 the ADPCM voice.
 */
#include <math.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define VOICES 16
#define ADPCM_RAM (256 * 1024)
#define TONE_LEVEL 3000.0
#define DRUM_LEVEL 4000.0
#define ADPCM_LEVEL 4000.0

typedef struct {
    uint32_t clk, rate;
    int is_opl;
    uint8_t reg[256];
    float pan[VOICES][2];
    double phase[9];
    double drum_env[5];
    uint8_t drum_keys;
    uint32_t noise;
    /* ADPCM (OPL only) */
    uint8_t *ram;
    int adpcm_on;
    uint32_t adpcm_pos, adpcm_end; /* in nibbles */
    double adpcm_frac;
    int adpcm_acc, adpcm_step;
} chip;

static void set_pan(chip *c, unsigned ch, float left, float right)
{
    if (ch >= VOICES) return;
    c->pan[ch][0] = left;
    c->pan[ch][1] = right;
}

static void reset(chip *c)
{
    memset(c->reg, 0, sizeof c->reg);
    memset(c->phase, 0, sizeof c->phase);
    memset(c->drum_env, 0, sizeof c->drum_env);
    c->drum_keys = 0;
    c->noise = 1;
    c->adpcm_on = 0;
    for (unsigned i = 0; i < VOICES; i++) set_pan(c, i, 1.0f, 1.0f);
}

static chip *chip_new(uint32_t clk, uint32_t rate, int is_opl)
{
    chip *c = calloc(1, sizeof(chip));
    if (!c) return NULL;
    c->clk = clk;
    c->rate = rate ? rate : 44100;
    c->is_opl = is_opl;
    if (is_opl && !(c->ram = calloc(1, ADPCM_RAM))) { free(c); return NULL; }
    reset(c);
    return c;
}

static void chip_delete(chip *c)
{
    if (!c) return;
    free(c->ram);
    free(c);
}

static double noise(chip *c)
{
    c->noise ^= c->noise << 13;
    c->noise ^= c->noise >> 17;
    c->noise ^= c->noise << 5;
    return (double)(c->noise & 0xFFFF) / 32768.0 - 1.0;
}

/* One sine tone at fnum * (clk / 72) * 2^block / 2^fbits Hz, softened by atten_db. */
static double tone(chip *c, int ch, unsigned fnum, unsigned block, int fbits, double atten_db)
{
    double hz = fnum * (c->clk / 72.0) * (double)(1u << block) / (double)(1u << fbits);
    c->phase[ch] += hz / c->rate;
    c->phase[ch] -= floor(c->phase[ch]);
    return sin(2.0 * M_PI * c->phase[ch]) * TONE_LEVEL * pow(10.0, -atten_db / 20.0);
}

static void mix(chip *c, int voice, double s, double out[2])
{
    out[0] += s * c->pan[voice][0];
    out[1] += s * c->pan[voice][1];
}

static void store(const double out[2], int *output)
{
    for (int i = 0; i < 2; i++) {
        double v = out[i];
        output[i] = v > 32767.0 ? 32767 : v < -32767.0 ? -32767 : (int)v;
    }
}

/* ---------------------------------------------------------------- OPLL (YM2413) */

void *OPLL_new(uint32_t clk, uint32_t rate) { return chip_new(clk, rate, 0); }
void OPLL_delete(void *opll) { chip_delete(opll); }
void OPLL_reset(void *opll) { reset(opll); }
void OPLL_setPan(void *opll, uint32_t ch, uint8_t pan) { set_pan(opll, ch, (pan & 2) ? 1.0f : 0.0f, (pan & 1) ? 1.0f : 0.0f); }
void OPLL_setPanFine(void *opll, uint32_t ch, const float pan[2]) { set_pan(opll, ch, pan[0], pan[1]); }

/* The rhythm register of both chips (OPLL 0x0E, OPL 0xBD): bit 5 rhythm mode, 4..0 BD, SD, TOM,
 * CYM, HH. A drum sounds only while rhythm mode is on; a key going from 0 to 1 starts it. */
static void write_rhythm(chip *c, uint8_t data)
{
    uint8_t keys = (data & 0x20) ? (data & 0x1F) : 0;
    for (int b = 0; b < 5; b++)
        if ((keys & (1 << b)) && !(c->drum_keys & (1 << b))) c->drum_env[b] = 1.0;
    c->drum_keys = keys;
}

/* The decaying noise bursts of the drums, each through its voice index (bit 0 HH .. bit 4 BD). */
static void mix_drums(chip *c, const int drum_voice[5], double out[2])
{
    double decay = exp(-1.0 / (0.08 * c->rate)); /* about 80 ms */
    for (int b = 0; b < 5; b++) {
        if (c->drum_env[b] < 1e-4) continue;
        mix(c, drum_voice[b], noise(c) * DRUM_LEVEL * c->drum_env[b], out);
        c->drum_env[b] *= decay;
    }
}

void OPLL_writeReg(void *opll, uint32_t reg, uint8_t data)
{
    chip *c = opll;
    reg &= 0xFF;
    c->reg[reg] = data;
    if (reg == 0x0E) write_rhythm(c, data);
}

void OPLL_calcStereo(void *opll, int32_t *output)
{
    static const int drum_voice[5] = { 10, 13, 12, 11, 9 };
    chip *c = opll;
    double out[2] = { 0, 0 };
    int rhythm = (c->reg[0x0E] & 0x20) != 0;
    for (int ch = 0; ch < (rhythm ? 6 : 9); ch++) {
        uint8_t hi = c->reg[0x20 + ch];
        if (!(hi & 0x10)) continue;
        unsigned fnum = c->reg[0x10 + ch] | ((hi & 1u) << 8);
        mix(c, ch, tone(c, ch, fnum, (hi >> 1) & 7, 19, 3.0 * (c->reg[0x30 + ch] & 0x0F)), out);
    }
    mix_drums(c, drum_voice, out);
    store(out, output);
}

/* ---------------------------------------------------------------- OPL (Y8950) */

void *OPL_new(uint32_t clk, uint32_t rate) { return chip_new(clk, rate, 1); }
void OPL_delete(void *opl) { chip_delete(opl); }
void OPL_reset(void *opl) { reset(opl); }
void OPL_setChipType(void *opl, uint8_t type) { (void)opl; (void)type; }
void OPL_setPan(void *opl, uint32_t ch, uint8_t pan) { OPLL_setPan(opl, ch, pan); }
void OPL_setPanFine(void *opl, uint32_t ch, const float pan[2]) { set_pan(opl, ch, pan[0], pan[1]); }

/* ADPCM addresses count in 8-byte units, as src/MBM/MBKLoader.cs reads an MBK kit. */
void OPL_writeReg(void *opl, uint32_t reg, uint8_t data)
{
    chip *c = opl;
    reg &= 0xFF;
    uint8_t before = c->reg[reg];
    c->reg[reg] = data;
    if (reg == 0xBD) write_rhythm(c, data);
    if (reg == 0x07 && (data & 0x80) && !(before & 0x80)) {
        c->adpcm_pos = (uint32_t)(c->reg[0x09] | (c->reg[0x0A] << 8)) * 16u;
        c->adpcm_end = ((uint32_t)(c->reg[0x0B] | (c->reg[0x0C] << 8)) + 1u) * 16u;
        if (c->adpcm_end > ADPCM_RAM * 2u) c->adpcm_end = ADPCM_RAM * 2u;
        c->adpcm_frac = 0;
        c->adpcm_acc = 0;
        c->adpcm_step = 127;
        c->adpcm_on = c->adpcm_pos < c->adpcm_end;
    } else if (reg == 0x07 && !(data & 0x80)) {
        c->adpcm_on = 0;
    }
}

void OPL_writeADPCMData(void *opl, uint8_t type, uint32_t start, uint32_t length, const uint8_t *data)
{
    chip *c = opl;
    (void)type;
    if (start >= ADPCM_RAM) return;
    if (length > ADPCM_RAM - start) length = ADPCM_RAM - start;
    memcpy(c->ram + start, data, length);
}

uint32_t OPL_readADPCMData(void *opl, uint32_t start, uint32_t length, uint8_t *buffer)
{
    chip *c = opl;
    if (start >= ADPCM_RAM) return 0;
    if (length > ADPCM_RAM - start) length = ADPCM_RAM - start;
    memcpy(buffer, c->ram + start, length);
    return length;
}

/* Yamaha 4-bit ADPCM: each nibble moves the level by a step that adapts to the nibble's size. */
static void adpcm_nibble(chip *c)
{
    static const int scale[8] = { 57, 57, 57, 57, 77, 102, 128, 153 };
    uint8_t byte = c->ram[c->adpcm_pos / 2];
    int n = (c->adpcm_pos & 1) ? (byte & 0x0F) : (byte >> 4);
    int diff = ((2 * (n & 7) + 1) * c->adpcm_step) / 8;
    c->adpcm_acc += (n & 8) ? -diff : diff;
    if (c->adpcm_acc > 32767) c->adpcm_acc = 32767;
    if (c->adpcm_acc < -32768) c->adpcm_acc = -32768;
    c->adpcm_step = c->adpcm_step * scale[n & 7] / 64;
    if (c->adpcm_step < 127) c->adpcm_step = 127;
    if (c->adpcm_step > 24576) c->adpcm_step = 24576;
    if (++c->adpcm_pos >= c->adpcm_end) c->adpcm_on = 0;
}

void OPL_calcStereo(void *opl, int32_t *output)
{
    static const int drum_voice[5] = { 7, 8, 8, 7, 6 };
    chip *c = opl;
    double out[2] = { 0, 0 };
    int rhythm = (c->reg[0xBD] & 0x20) != 0;
    for (int ch = 0; ch < (rhythm ? 6 : 9); ch++) {
        uint8_t hi = c->reg[0xB0 + ch];
        if (!(hi & 0x20)) continue;
        unsigned fnum = c->reg[0xA0 + ch] | ((hi & 3u) << 8);
        static const uint8_t carrier_tl[9] = { 0x43, 0x44, 0x45, 0x4B, 0x4C, 0x4D, 0x53, 0x54, 0x55 };
        mix(c, ch, tone(c, ch, fnum, (hi >> 2) & 7, 20, 0.75 * (c->reg[carrier_tl[ch]] & 0x3F)), out);
    }
    if (c->adpcm_on) {
        unsigned delta_n = c->reg[0x10] | (c->reg[0x11] << 8);
        c->adpcm_frac += delta_n / 65536.0 * (c->clk / 72.0) / c->rate;
        while (c->adpcm_frac >= 1.0 && c->adpcm_on) { adpcm_nibble(c); c->adpcm_frac -= 1.0; }
        mix(c, 9, c->adpcm_acc / 32768.0 * ADPCM_LEVEL * (c->reg[0x12] / 256.0), out);
    }
    mix_drums(c, drum_voice, out);
    store(out, output);
}
