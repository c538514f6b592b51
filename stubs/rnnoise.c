/* Stand-in for the RNNoise native library: a plain stand-in with the same C API, since the trained
 * network can't be had here and would outgrow its callers. It works on 480-sample frames in the
 * 16-bit range: it tracks the noise floor from the frames' energy, attenuates frames near that
 * floor and rates the frame's level over the floor as a voice probability in [0, 1]. */
#include <math.h>
#include <stdlib.h>

#define FRAME_SIZE 480

typedef struct DenoiseState {
    float level; /* RMS smoothed over a few frames; 0 until the first frame */
    float floor; /* RMS of the noise floor */
} DenoiseState;

int rnnoise_get_frame_size(void) { return FRAME_SIZE; }

DenoiseState *rnnoise_create(void *model) {
    (void)model;
    return calloc(1, sizeof(DenoiseState));
}

void rnnoise_destroy(DenoiseState *st) { free(st); }

float rnnoise_process_frame(DenoiseState *st, float *out, const float *in) {
    double energy = 0;
    for (int i = 0; i < FRAME_SIZE; i++) energy += (double)in[i] * in[i];
    float rms = (float)sqrt(energy / FRAME_SIZE) + 1.0f;

    /* The floor follows the smoothed level down at once and up slowly (about 4 dB a second), so
     * speech does not lift it but a louder background soon does. */
    st->level = st->level == 0.0f ? rms : 0.7f * st->level + 0.3f * rms;
    if (st->floor == 0.0f || st->level < st->floor) st->floor = st->level;
    else st->floor *= 1.005f;

    /* A Wiener-like gain with over-subtraction: a frame near the floor is silenced, one well
     * above it kept. */
    float ratio = st->floor / rms;
    float gain = 1.0f - ratio * ratio * 3.0f;
    if (gain < 0.0f) gain = 0.0f;
    for (int i = 0; i < FRAME_SIZE; i++) out[i] = in[i] * gain;

    /* 3 dB over the floor is no voice, 15 dB over it is surely one. */
    float snr_db = 20.0f * log10f(rms / st->floor);
    float prob = (snr_db - 3.0f) / 12.0f;
    return prob < 0.0f ? 0.0f : prob > 1.0f ? 1.0f : prob;
}
