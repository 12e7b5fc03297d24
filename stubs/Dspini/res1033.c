/* Stand-in for the DSPINI native library res1033 (DMR AMBE vocoder): 160 samples (20 ms, 8 kHz) <-> 49 bits.
 * Written from its callers (AudioEncoderDspini/AudioDecoderDspini; the AudioSes and DVSI dongle stand-ins share it).
 * Frames: digital silence is the DMR silence frame (decodes to faint comfort noise); a frame holding one or two
 * steady tones (two not at a whole ratio, as a voice's harmonics are) is a tone frame (bit 49 set: 12-bit
 * frequencies in Hz, 8-bit levels in 0.5 dB, a check byte), decoded to the same tones; other frames (bit 49
 * clear) carry 48 bits of Debian's libcodec2 (mode 2400), which codes each frame against the ones before: only
 * these frames go through it, on both sides.
 * Before codec2 the encoder suppresses noise and raises the level as Encoder_Init's ncse and agc ask
 * (libspeexdsp's preprocessor). The caller's state buffers keep pointers to the codec2 and preprocessor
 * states: Init again frees the old ones; nothing else does. */
#include <math.h>
#include <stdint.h>
#include <string.h>
#include <codec2/codec2.h>
#include <speex/speex_preprocess.h>

#define FRAME 160
#define BITS 49
#define C2_BYTES 6
#define MAGIC_ENC 0x31454E43u
#define MAGIC_DEC 0x31444543u
#define SILENCE_RMS 8
#define TONE_MIN 150.0
#define TONE_MAX 3800.0
#define TONE_RESIDUAL 0.001	/* a tone frame leaves under 0.1% (-30 dB) of the frame's energy */
#define HARMONIC 0.02	/* two tones this near a whole ratio are a voice's harmonics */
#define RAMP 16

static const unsigned char silence_frame[7] = { 0xF8, 0x01, 0xA9, 0x9F, 0x8C, 0xE0, 0x80 };
/* residual noise (dB) for ncse 1..5; most gain (dB) for agc 1..5 */
static const int res_noise[6] = { 0, -20, -17, -14, -11, -7 };
static const int scale_max[6] = { 0, 20, 16, 12, 10, 6 };

struct enc_state { uint32_t magic; struct CODEC2 *c2; SpeexPreprocessState *pp; };
struct dec_state {
	uint32_t magic; struct CODEC2 *c2; uint32_t seed;
	int tones; double freq[2], amp[2], phase[2];	/* the last frame's tones */
};

static int silence_bit(int i) { return (silence_frame[i / 8] >> (7 - i % 8)) & 1; }

/* Least-squares fit of a*cos(wn) + b*sin(wn) to x; returns the energy of the fit. */
static double fit(const double *x, double f, double *a, double *b)
{
	double w = 2 * M_PI * f / 8000, cw = cos(w), sw = sin(w), c = 1, s = 0, t;
	double cc = 0, ss = 0, cs = 0, xc = 0, xs = 0, det;
	int n;
	for (n = 0; n < FRAME; n++) {
		xc += x[n] * c; xs += x[n] * s;
		cc += c * c; ss += s * s; cs += c * s;
		t = c * cw - s * sw; s = s * cw + c * sw; c = t;
	}
	det = cc * ss - cs * cs;
	if (det < 1e-9) {
		*a = *b = 0;
		return 0;
	}
	*a = (xc * ss - xs * cs) / det;
	*b = (xs * cc - xc * cs) / det;
	return *a * xc + *b * xs;
}

/* The frequency near f (within step) whose sinusoid fits x best. */
static double climb(const double *x, double f, double step)
{
	double a, b, e = fit(x, f, &a, &b), e1, e2;
	for (; step > 0.05; step /= 2) {
		e1 = f - step >= TONE_MIN ? fit(x, f - step, &a, &b) : 0;
		e2 = f + step <= TONE_MAX ? fit(x, f + step, &a, &b) : 0;
		if (e1 > e && e1 >= e2) { f -= step; e = e1; step *= 2; }
		else if (e2 > e) { f += step; e = e2; step *= 2; }
		if (step > 40) step = 40;
	}
	return f;
}

static double strongest(const double *x)
{
	double f, best = TONE_MIN, e, emax = -1, a, b;
	for (f = TONE_MIN; f <= TONE_MAX; f += 20) {
		e = fit(x, f, &a, &b);
		if (e > emax) { emax = e; best = f; }
	}
	return climb(x, best, 10);
}

/* x minus its fitted sinusoid at f into r; returns the amplitude */
static double remove_tone(const double *x, double f, double *r)
{
	double a, b, w = 2 * M_PI * f / 8000;
	int n;
	fit(x, f, &a, &b);
	for (n = 0; n < FRAME; n++)
		r[n] = x[n] - a * cos(w * n) - b * sin(w * n);
	return sqrt(a * a + b * b);
}

static double energy(const double *x)
{
	double e = 0;
	int n;
	for (n = 0; n < FRAME; n++)
		e += x[n] * x[n];
	return e;
}

/* One or two steady tones making up the frame: their count, frequencies and amplitudes. */
static int find_tones(const short *pcm, double *freq, double *amp)
{
	double x[FRAME], r[FRAME], y[FRAME], t[2][FRAME], e, ratio;
	int n, k, j;
	for (n = 0; n < FRAME; n++)
		x[n] = pcm[n];
	e = energy(x);
	freq[0] = strongest(x);
	amp[0] = remove_tone(x, freq[0], r);
	if (energy(r) < TONE_RESIDUAL * e)
		return 1;
	freq[1] = strongest(r);
	for (n = 0; n < FRAME; n++) {
		t[0][n] = x[n] - r[n];
		t[1][n] = 0;
	}
	for (k = 0; k < 4; k++)	/* refine each against x less the other's fit: r is x less both */
		for (j = 1; j >= 0; j--) {
			for (n = 0; n < FRAME; n++)
				y[n] = r[n] + t[j][n];
			freq[j] = climb(y, freq[j], 5);
			amp[j] = remove_tone(y, freq[j], r);
			for (n = 0; n < FRAME; n++)
				t[j][n] = y[n] - r[n];
		}
	ratio = fmax(freq[0], freq[1]) / fmin(freq[0], freq[1]);
	if (fabs(freq[0] - freq[1]) < 40 || fabs(ratio - floor(ratio + 0.5)) < HARMONIC)
		return 0;
	return energy(r) < TONE_RESIDUAL * e ? 2 : 0;
}

static unsigned level_code(double amp)
{
	double q = amp < 1 ? 0 : floor(40 * log10(amp) + 0.5);
	return q > 255 ? 255 : (unsigned)q;
}

static void put_bits(unsigned char *bits, int at, int count, unsigned value)
{
	int i;
	for (i = 0; i < count; i++)
		bits[at + i] = (value >> (count - 1 - i)) & 1;
}

static unsigned get_bits(const unsigned char *bits, int at, int count)
{
	unsigned v = 0;
	int i;
	for (i = 0; i < count; i++)
		v = (v << 1) | (bits[at + i] != 0);
	return v;
}

static unsigned tone_check(const unsigned char *bits)
{
	unsigned c = 0xA5;
	int i;
	for (i = 0; i < 40; i += 8)
		c ^= get_bits(bits, i, 8);
	return c;
}

void DSPINI_DMR_Encoder_Init(void *state, short agc, short ncse)
{
	struct enc_state *st = state;
	int on;
	if (st->magic == MAGIC_ENC) {
		codec2_destroy(st->c2);
		if (st->pp)
			speex_preprocess_state_destroy(st->pp);
	}
	memset(st, 0, sizeof *st);
	st->magic = MAGIC_ENC;
	st->c2 = codec2_create(CODEC2_MODE_2400);
	if (agc < 0 || agc > 5) agc = 0;
	if (ncse < 0 || ncse > 5) ncse = 0;
	if (agc || ncse) {
		st->pp = speex_preprocess_state_init(FRAME, 8000);
		on = ncse != 0;
		speex_preprocess_ctl(st->pp, SPEEX_PREPROCESS_SET_DENOISE, &on);
		if (on)
			speex_preprocess_ctl(st->pp, SPEEX_PREPROCESS_SET_NOISE_SUPPRESS, (void *)&res_noise[ncse]);
		on = agc != 0;
		speex_preprocess_ctl(st->pp, SPEEX_PREPROCESS_SET_AGC, &on);
		if (on)
			speex_preprocess_ctl(st->pp, SPEEX_PREPROCESS_SET_AGC_MAX_GAIN, (void *)&scale_max[agc]);
	}
}

/* speech: 160 samples in; bits: 49 bytes out, each 0 or 1 */
short DSPINI_DMR_Voc_Enc(void *state, const short *speech, unsigned char *bits)
{
	struct enc_state *st = state;
	short pcm[FRAME];
	unsigned char c2[C2_BYTES];
	double freq[2], amp[2];
	int64_t e = 0;
	int i, tones = 0;

	if (st->magic != MAGIC_ENC)
		return -1;
	memcpy(pcm, speech, sizeof pcm);
	for (i = 0; i < FRAME; i++)
		e += (int)pcm[i] * pcm[i];
	if (e >= (int64_t)SILENCE_RMS * SILENCE_RMS * FRAME)
		tones = find_tones(pcm, freq, amp);
	if (st->pp)
		speex_preprocess_run(st->pp, pcm);
	if (e < (int64_t)SILENCE_RMS * SILENCE_RMS * FRAME) {
		for (i = 0; i < BITS; i++)
			bits[i] = (unsigned char)silence_bit(i);
	} else if (tones) {
		if (tones == 1)
			freq[1] = amp[1] = 0;
		put_bits(bits, 0, 12, (unsigned)lrint(freq[0]));
		put_bits(bits, 12, 12, (unsigned)lrint(freq[1]));
		put_bits(bits, 24, 8, level_code(amp[0]));
		put_bits(bits, 32, 8, tones == 2 ? level_code(amp[1]) : 0);
		put_bits(bits, 40, 8, tone_check(bits));
		bits[48] = 1;
	} else {
		codec2_encode(st->c2, c2, pcm);	/* only here: the decoder's codec2 sees the same frames */
		for (i = 0; i < BITS - 1; i++)
			bits[i] = (c2[i / 8] >> (7 - i % 8)) & 1;
		bits[48] = 0;
	}
	return 0;
}

void DSPINI_DMR_Decoder_Init(void *state, short sd)
{
	struct dec_state *st = state;
	(void)sd;	/* bits come as 0/1 bytes either way */
	if (st->magic == MAGIC_DEC)
		codec2_destroy(st->c2);
	memset(st, 0, sizeof *st);
	st->magic = MAGIC_DEC;
	st->c2 = codec2_create(CODEC2_MODE_2400);
	st->seed = 12345;
}

static void comfort_noise(struct dec_state *st, short *speech)
{
	int i;
	for (i = 0; i < FRAME; i++) {
		st->seed = st->seed * 1103515245u + 12345u;
		speech[i] = (short)((int)((st->seed >> 16) & 7) - 3);
	}
}

static void tone_frame(struct dec_state *st, const unsigned char *bits, short *speech)
{
	double freq[2], amp[2], s, a;
	int i, k, n = 1;
	freq[0] = get_bits(bits, 0, 12);
	freq[1] = get_bits(bits, 12, 12);
	amp[0] = pow(10, get_bits(bits, 24, 8) / 40.0);
	amp[1] = pow(10, get_bits(bits, 32, 8) / 40.0);
	if (freq[1] > 0)
		n = 2;
	for (k = 0; k < 2; k++)	/* a tone going on keeps its phase and glides from its level */
		if (k >= n || k >= st->tones || fabs(st->freq[k] - freq[k]) > 20)
			st->amp[k] = 0;
	for (i = 0; i < FRAME; i++) {
		s = 0;
		for (k = 0; k < n; k++) {
			a = i < RAMP ? st->amp[k] + (amp[k] - st->amp[k]) * (i + 1) / RAMP : amp[k];
			st->phase[k] += 2 * M_PI * freq[k] / 8000;
			s += a * sin(st->phase[k]);
		}
		speech[i] = (short)(s > 32767 ? 32767 : s < -32768 ? -32768 : lrint(s));
	}
	for (k = 0; k < 2; k++) {
		st->phase[k] = fmod(st->phase[k], 2 * M_PI);
		st->freq[k] = freq[k];
		st->amp[k] = k < n ? amp[k] : 0;
	}
	st->tones = n;
}

/* bits: 49 bytes in (0 or non-zero); speech: 160 samples out */
short DSPINI_DMR_Voc_Dec(void *state, const unsigned char *bits, short *speech)
{
	struct dec_state *st = state;
	unsigned char c2[C2_BYTES];
	int i, silence = 1;

	if (st->magic != MAGIC_DEC)
		return -1;
	for (i = 0; i < BITS; i++)
		if ((bits[i] != 0) != silence_bit(i))
			silence = 0;
	if (silence) {
		comfort_noise(st, speech);
		st->tones = 0;
	} else if (bits[48]) {
		if (get_bits(bits, 40, 8) == tone_check(bits)) {
			tone_frame(st, bits, speech);
		} else {
			comfort_noise(st, speech);
			st->tones = 0;
		}
	} else {
		memset(c2, 0, sizeof c2);
		for (i = 0; i < BITS - 1; i++)
			if (bits[i])
				c2[i / 8] |= (unsigned char)(0x80 >> (i % 8));
		codec2_decode(st->c2, speech, c2);
		st->tones = 0;
	}
	return 0;
}
