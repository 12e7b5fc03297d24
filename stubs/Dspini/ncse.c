/* Stand-in for the DSPINI native library ncse (noise suppression on 10 ms frames, 80 samples at 8 kHz).
 * Written from its caller AudioNoiceReductionDspini; hands the work on to libspeexdsp's preprocessor
 * (denoise, residual noise -20 dB). The caller's state buffer keeps a pointer to the preprocessor state:
 * Init again frees the old one; nothing else does. */
#include <stdint.h>
#include <string.h>
#include <speex/speex_preprocess.h>

#define FRAME 80
#define MAGIC_NCSE 0x4E435345u

struct ncse_state { uint32_t magic; SpeexPreprocessState *pp; };

void DSPINI_NCSE_Init(void *state)
{
	struct ncse_state *st = state;
	int on = 1, level = -20;
	if (st->magic == MAGIC_NCSE && st->pp)
		speex_preprocess_state_destroy(st->pp);
	st->magic = MAGIC_NCSE;
	st->pp = speex_preprocess_state_init(FRAME, 8000);
	speex_preprocess_ctl(st->pp, SPEEX_PREPROCESS_SET_DENOISE, &on);
	speex_preprocess_ctl(st->pp, SPEEX_PREPROCESS_SET_NOISE_SUPPRESS, &level);
}

short DSPINI_NCSE_Process(void *state, const short *speech_in, short *speech_out)
{
	struct ncse_state *st = state;
	if (st->magic != MAGIC_NCSE || !st->pp) {
		memcpy(speech_out, speech_in, FRAME * sizeof(short));
		return -1;
	}
	memcpy(speech_out, speech_in, FRAME * sizeof(short));
	speex_preprocess_run(st->pp, speech_out);
	return 0;
}
