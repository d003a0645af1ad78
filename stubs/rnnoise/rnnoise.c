/* Stand-in for the native RNNoise library: a plain noise-floor gate, no neural network. */
#include <math.h>
#include <stdlib.h>

#define FRAME 480                /* 10 ms at 48 kHz */
#define API __attribute__((visibility("default")))

typedef struct {
    float floor_db;              /* tracked noise floor, dB re one 16-bit step */
    float gain;                  /* gain applied at the end of the last frame */
    int frames;                  /* frames seen so far */
} DenoiseState;

API int rnnoise_get_frame_size(void) { return FRAME; }

API DenoiseState *rnnoise_create(void *model)
{
    DenoiseState *st = calloc(1, sizeof *st);
    (void)model;                 /* no model: the gate has nothing to load */
    if (st) { st->floor_db = 45.0f; st->gain = 1.0f; }  /* ~ -45 dBFS until measured */
    return st;
}

API void rnnoise_destroy(DenoiseState *st) { free(st); }

static float clampf(float v, float lo, float hi) { return v < lo ? lo : v > hi ? hi : v; }

/* Samples are 16-bit magnitudes (-32768..32767). Returns the speech probability 0..1. */
API float rnnoise_process_frame(DenoiseState *st, float *out, const float *in)
{
    double sum = 0.0;
    float db, above, target, step, g;
    int i;

    for (i = 0; i < FRAME; i++) sum += (double)in[i] * in[i];
    db = 10.0f * log10f((float)(sum / FRAME) + 1.0f);

    /* Floor: falls at once to a quieter frame, rises slowly (faster while warming up). */
    if (db < st->floor_db) st->floor_db = db;
    else st->floor_db += fminf(db - st->floor_db, st->frames < 25 ? 0.4f : 0.05f);
    st->floor_db = fmaxf(st->floor_db, 20.0f);  /* below ~ -70 dBFS counts as silence */
    st->frames++;

    above = db - st->floor_db;
    /* Gain: -20 dB within 3 dB of the floor, 1 from 12 dB above, linear in dB between. */
    target = powf(10.0f, -20.0f * (1.0f - clampf((above - 3.0f) / 9.0f, 0.0f, 1.0f)) / 20.0f);
    if (target < st->gain) target = st->gain + (target - st->gain) * 0.3f; /* slower release */

    /* Ramp the gain across the frame so it never steps between frames. */
    g = st->gain;
    step = (target - g) / FRAME;
    for (i = 0; i < FRAME; i++) { g += step; out[i] = in[i] * g; }
    st->gain = target;

    /* Speech probability: a logistic curve around 9 dB above the floor. */
    return 1.0f / (1.0f + expf(-(above - 9.0f) / 2.0f));
}
