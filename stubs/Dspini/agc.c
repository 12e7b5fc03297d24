/* Stand-in for the DSPINI native library agc (automatic gain control on 20 ms frames, 160 samples at 8 kHz).
 * Written from its caller AudioAutoGainControlDspini: the state is the caller's 8 bytes; mode 0 passes the
 * samples through, mode 1..7 lets the gain rise up to 6..42 dB; smooth 1/2/3 (fast/medium/slow) sets how fast
 * it follows. The gain moves each frame toward the one that brings the frame to the target level, never below
 * 0 dB, held on near-silent frames, and cut so no sample clips. */
#include <math.h>
#include <stdint.h>

#define FRAME 160
#define TARGET_RMS 3000.0f
#define FLOOR_RMS 16.0f

struct agc_state { int16_t mode; int16_t smooth; float gain; };

void DSPINI_AGC_Init(void *state, short mode, short smooth)
{
	struct agc_state *st = state;
	st->mode = mode < 0 ? 0 : mode > 7 ? 7 : mode;
	st->smooth = smooth < 1 ? 1 : smooth > 3 ? 3 : smooth;
	st->gain = 1.0f;
}

short DSPINI_AGC(void *state, short *speech)
{
	static const float rate[4] = { 0.5f, 0.5f, 0.2f, 0.05f };
	struct agc_state *st = state;
	float sum = 0, peak = 0, rms, want, gain, step;
	int i;

	if (st->mode <= 0)
		return 0;
	for (i = 0; i < FRAME; i++) {
		float s = speech[i];
		sum += s * s;
		if (fabsf(s) > peak)
			peak = fabsf(s);
	}
	rms = sqrtf(sum / FRAME);
	gain = st->gain;
	if (rms > FLOOR_RMS) {
		want = TARGET_RMS / rms;
		if (want > powf(10.0f, 6.0f * st->mode / 20.0f))
			want = powf(10.0f, 6.0f * st->mode / 20.0f);
		if (want < 1.0f)
			want = 1.0f;
		/* falls fast (louder input), rises at the chosen pace */
		gain += (want - gain) * (want < gain ? 0.5f : rate[st->smooth]);
	}
	if (peak * gain > 32767.0f)
		gain = 32767.0f / peak;
	step = (gain - st->gain) / FRAME;
	for (i = 0; i < FRAME; i++) {
		float s = speech[i] * (st->gain + step * (i + 1));
		speech[i] = (short)(s > 32767.0f ? 32767 : s < -32768.0f ? -32768 : lrintf(s));
	}
	st->gain = gain;
	return (short)lrintf(20.0f * log10f(gain));
}
