/* PitchDsp: the native pitch processor behind NativeDsp (DspHandle.cs).
   A short-time Fourier phase vocoder per channel: each frame's bins are moved by the pitch ratio
   with their true frequencies scaled, so the pitch changes and the duration stays. The output is
   delayed by a fixed latency of FRAME - HOP frames; bypass plays the input delayed by exactly that
   latency, and bypass switches and gain changes are ramped so no click appears. */
#include <math.h>
#include <stdlib.h>
#include <string.h>

#ifdef _WIN32
#define PC_API __declspec(dllexport)
#else
#define PC_API __attribute__((visibility("default")))
#endif

#define FRAME 2048
#define HOP 512
#define LATENCY (FRAME - HOP)
#define BINS (FRAME / 2 + 1)
/* Sum of the squared Hann window over the FRAME / HOP overlapping frames. */
#define OVERLAP_GAIN 1.5
#define RAMP_SECONDS 0.01
static const double TWO_PI = 6.283185307179586;

typedef struct {
    float in[FRAME];
    float out[HOP];
    double accumulator[FRAME];
    double lastPhase[BINS];
    double sumPhase[BINS];
    double magnitude[BINS];
    double frequency[BINS];
    double shiftedMagnitude[BINS];
    double shiftedFrequency[BINS];
    double re[FRAME];
    double im[FRAME];
} Channel;

typedef struct {
    int channels;
    int rover;
    int started;
    float mix;
    float gain;
    float step;
    double window[FRAME];
    Channel channel[2];
} Processor;

/* In-place radix-2 complex FFT; inverse is unscaled. */
static void fft(double *re, double *im, int inverse)
{
    for (int i = 1, j = 0; i < FRAME; i++) {
        int bit = FRAME >> 1;
        for (; j & bit; bit >>= 1) j ^= bit;
        j |= bit;
        if (i < j) {
            double t = re[i]; re[i] = re[j]; re[j] = t;
            t = im[i]; im[i] = im[j]; im[j] = t;
        }
    }
    for (int length = 2; length <= FRAME; length <<= 1) {
        double angle = (inverse ? TWO_PI : -TWO_PI) / length;
        double stepRe = cos(angle), stepIm = sin(angle);
        for (int start = 0; start < FRAME; start += length) {
            double wRe = 1, wIm = 0;
            for (int k = 0; k < length / 2; k++) {
                int a = start + k, b = a + length / 2;
                double tRe = re[b] * wRe - im[b] * wIm;
                double tIm = re[b] * wIm + im[b] * wRe;
                re[b] = re[a] - tRe; im[b] = im[a] - tIm;
                re[a] += tRe; im[a] += tIm;
                double next = wRe * stepRe - wIm * stepIm;
                wIm = wRe * stepIm + wIm * stepRe;
                wRe = next;
            }
        }
    }
}

/* Analyses the last FRAME input samples, moves every bin by the ratio and adds the resynthesised
   frame to the accumulator; then hands on HOP finished samples and slides both buffers. */
static void process_frame(Channel *c, const double *window, double ratio)
{
    const double expected = TWO_PI * HOP / FRAME;
    for (int k = 0; k < FRAME; k++) { c->re[k] = c->in[k] * window[k]; c->im[k] = 0; }
    fft(c->re, c->im, 0);
    for (int k = 0; k < BINS; k++) {
        double phase = atan2(c->im[k], c->re[k]);
        double delta = phase - c->lastPhase[k] - k * expected;
        c->lastPhase[k] = phase;
        delta -= TWO_PI * floor(delta / TWO_PI + 0.5);
        c->magnitude[k] = hypot(c->re[k], c->im[k]);
        c->frequency[k] = k + delta / expected;
    }
    memset(c->shiftedMagnitude, 0, sizeof c->shiftedMagnitude);
    memset(c->shiftedFrequency, 0, sizeof c->shiftedFrequency);
    for (int k = 0; k < BINS; k++) {
        int target = (int)(k * ratio + 0.5);
        if (target >= BINS) break;
        c->shiftedMagnitude[target] += c->magnitude[k];
        c->shiftedFrequency[target] = c->frequency[k] * ratio;
    }
    for (int k = 0; k < BINS; k++) {
        c->sumPhase[k] += c->shiftedFrequency[k] * expected;
        c->sumPhase[k] -= TWO_PI * floor(c->sumPhase[k] / TWO_PI);
        c->re[k] = c->shiftedMagnitude[k] * cos(c->sumPhase[k]);
        c->im[k] = c->shiftedMagnitude[k] * sin(c->sumPhase[k]);
    }
    c->im[0] = c->im[FRAME / 2] = 0;
    for (int k = 1; k < FRAME / 2; k++) { c->re[FRAME - k] = c->re[k]; c->im[FRAME - k] = -c->im[k]; }
    fft(c->re, c->im, 1);
    for (int k = 0; k < FRAME; k++) c->accumulator[k] += window[k] * c->re[k] / (FRAME * OVERLAP_GAIN);
    for (int k = 0; k < HOP; k++) c->out[k] = (float)c->accumulator[k];
    memmove(c->accumulator, c->accumulator + HOP, (FRAME - HOP) * sizeof(double));
    memset(c->accumulator + FRAME - HOP, 0, HOP * sizeof(double));
    memmove(c->in, c->in + HOP, LATENCY * sizeof(float));
}

/* Moves value toward target by at most step, landing on it exactly. */
static float ramp(float value, float target, float step)
{
    if (fabsf(target - value) <= step) return target;
    return value + (target > value ? step : -step);
}

PC_API void *pc_create(int rate, int channels)
{
    if (rate <= 0 || channels < 1 || channels > 2) return NULL;
    Processor *p = calloc(1, sizeof(Processor));
    if (!p) return NULL;
    p->channels = channels;
    p->rover = LATENCY;
    p->step = (float)(1.0 / (RAMP_SECONDS * rate));
    for (int k = 0; k < FRAME; k++) p->window[k] = 0.5 - 0.5 * cos(TWO_PI * k / FRAME);
    return p;
}

PC_API void pc_destroy(void *handle)
{
    free(handle);
}

PC_API int pc_latency(void *handle)
{
    return handle ? LATENCY : 0;
}

PC_API int pc_process(void *handle, const float *in, float *out, int frames, double pitch, int bypass,
                      float gain)
{
    Processor *p = handle;
    /* A pitch that is not a number would send bins to no defined place, so it fails. */
    if (!p || !in || !out || frames < 0 || !isfinite(pitch)) return 1;
    double ratio = pow(2.0, pitch / 12.0);
    float mixTarget = bypass ? 1.0f : 0.0f;
    if (!p->started) { p->mix = mixTarget; p->gain = gain; p->started = 1; }
    for (int i = 0; i < frames; i++) {
        p->mix = ramp(p->mix, mixTarget, p->step);
        p->gain = ramp(p->gain, gain, p->step);
        for (int ch = 0; ch < p->channels; ch++) {
            Channel *c = &p->channel[ch];
            c->in[p->rover] = in[i * p->channels + ch];
            float wet = c->out[p->rover - LATENCY];
            float dry = c->in[p->rover - LATENCY];
            out[i * p->channels + ch] = (wet * (1.0f - p->mix) + dry * p->mix) * p->gain;
        }
        if (++p->rover == FRAME) {
            for (int ch = 0; ch < p->channels; ch++) process_frame(&p->channel[ch], p->window, ratio);
            p->rover = LATENCY;
        }
    }
    return 0;
}
