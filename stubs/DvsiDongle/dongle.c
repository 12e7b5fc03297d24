/* Stand-in for the DVSI USB-3000 AMBE dongle, written from its caller GALVETIX.Audio's AudioCoderDvsi.
 * Speaks its packet protocol on stdin/stdout (socat joins them to a pseudo-terminal: see start.sh).
 * Packet: 0x61, length (2 bytes, big-endian, bytes after the type), type, fields, 0x2F, parity (XOR of all
 * bytes after 0x61 up to 0x2F). Answers:
 *   control (type 0): channel 0x40, ECMODE 0x05, DCMODE 0x06, COMPAND 0x32, RATET 0x09 -> each field id with a
 *     status byte (0 = done); resets the coder (49-bit frames, rate 34, 16-bit linear samples only);
 *   channel data (type 1: 0x40, 0x01, bit count 49, 7 bytes) -> speech (type 2: 0x00, 160, 320 bytes BE PCM);
 *   speech (type 2: 0x40, 0x00, 160, 320 bytes BE PCM) -> channel data (type 1: 0x01, 49, 7 bytes).
 * The coding is the DSPINI res1033 stand-in's (stubs/Dspini/res1033.c), bits reordered between the dongle's
 * order and the DMR order the vocoder uses. Packets with a bad parity get no answer. */
#include <stdio.h>
#include <string.h>
#include <unistd.h>
#include <errno.h>

void DSPINI_DMR_Encoder_Init(void *state, short agc, short ncse);
short DSPINI_DMR_Voc_Enc(void *state, const short *speech, unsigned char *bits);
void DSPINI_DMR_Decoder_Init(void *state, short sd);
short DSPINI_DMR_Voc_Dec(void *state, const unsigned char *bits, short *speech);

#define START 0x61
#define PARITY 0x2F
#define SAMPLES 160
#define BITS 49
#define RATE_49BIT 34

/* dongle bit map[i] holds DMR bit i */
static const unsigned char dmr_to_dongle[BITS] = {
	0, 3, 6, 9, 12, 15, 18, 21, 24, 27, 30, 33, 36, 39, 41, 43, 45, 47,
	1, 4, 7, 10, 13, 16, 19, 22, 25, 28, 31, 34, 37, 40, 42, 44, 46, 48,
	2, 5, 8, 11, 14, 17, 20, 23, 26, 29, 32, 35, 38 };

static long long enc_state[8192 / 8], dec_state[4096 / 8];
static unsigned char pkt[4 + 65536], out[4 + 512];

static int write_all(const unsigned char *p, int n)
{
	while (n > 0) {
		ssize_t w = write(1, p, n);
		if (w < 0 && errno == EINTR)
			continue;
		if (w <= 0)
			return -1;
		p += w;
		n -= w;
	}
	return 0;
}

/* out[4..n) holds the fields: frame them and send */
static int answer(int type, int n)
{
	unsigned char x = 0;
	int i;
	out[n++] = PARITY;
	out[0] = START;
	out[1] = (unsigned char)((n + 1 - 4) >> 8);
	out[2] = (unsigned char)(n + 1 - 4);
	out[3] = (unsigned char)type;
	for (i = 1; i < n; i++)
		x ^= out[i];
	out[n++] = x;
	return write_all(out, n);
}

static void reset_coder(void)
{
	memset(enc_state, 0, sizeof enc_state);	/* first Init: fresh state */
	memset(dec_state, 0, sizeof dec_state);
	DSPINI_DMR_Encoder_Init(enc_state, 0, 0);
	DSPINI_DMR_Decoder_Init(dec_state, 0);
}

static int control(const unsigned char *f, int len)
{
	int i = 0, n = 4, status;
	while (i < len && f[i] != PARITY) {
		int id = f[i++], size;
		switch (id) {
		case 0x40: size = 0; status = 0; break;
		case 0x05: case 0x06: size = 2; status = 0; break;
		case 0x32: size = 1; status = i < len && f[i] == 0 ? 0 : 1; break;
		case 0x09: size = 1; status = i < len && f[i] == RATE_49BIT ? 0 : 1; break;
		default: size = len; status = 1; break;	/* unknown field: the rest can't be read */
		}
		i += size;
		out[n++] = (unsigned char)id;
		out[n++] = (unsigned char)status;
	}
	reset_coder();
	return answer(0, n);
}

static int decode(const unsigned char *f, int len)
{
	unsigned char bits[BITS];
	short pcm[SAMPLES];
	int i, n = 4;
	if (f[0] == 0x40) {
		f++;
		len--;
	}
	if (len < 2 + 7 || f[0] != 0x01 || f[1] != BITS)
		return 0;
	for (i = 0; i < BITS; i++) {
		int b = dmr_to_dongle[i];
		bits[i] = (f[2 + b / 8] >> (7 - b % 8)) & 1;
	}
	DSPINI_DMR_Voc_Dec(dec_state, bits, pcm);
	out[n++] = 0x00;
	out[n++] = SAMPLES;
	for (i = 0; i < SAMPLES; i++) {
		out[n++] = (unsigned char)((unsigned short)pcm[i] >> 8);
		out[n++] = (unsigned char)pcm[i];
	}
	return answer(2, n);
}

static int encode(const unsigned char *f, int len)
{
	unsigned char bits[BITS];
	short pcm[SAMPLES];
	int i, n = 4;
	if (f[0] == 0x40) {
		f++;
		len--;
	}
	if (len < 2 + 2 * SAMPLES || f[0] != 0x00 || f[1] != SAMPLES)
		return 0;
	for (i = 0; i < SAMPLES; i++)
		pcm[i] = (short)((f[2 + 2 * i] << 8) | f[3 + 2 * i]);
	DSPINI_DMR_Voc_Enc(enc_state, pcm, bits);
	out[n++] = 0x01;
	out[n++] = BITS;
	memset(out + n, 0, 7);
	for (i = 0; i < BITS; i++) {
		int b = dmr_to_dongle[i];
		if (bits[i])
			out[n + b / 8] |= (unsigned char)(0x80 >> (b % 8));
	}
	n += 7;
	return answer(1, n);
}

static int read_some(unsigned char *p, int n)
{
	while (n > 0) {
		ssize_t r = read(0, p, n);
		if (r < 0 && errno == EINTR)
			continue;
		if (r <= 0)
			return -1;
		p += r;
		n -= r;
	}
	return 0;
}

int main(void)
{
	reset_coder();
	for (;;) {
		int len, i, rc = 0;
		unsigned char x = 0;
		do {	/* find the start byte */
			if (read_some(pkt, 1))
				return 0;
		} while (pkt[0] != START);
		if (read_some(pkt + 1, 3))
			return 0;
		len = (pkt[1] << 8) | pkt[2];
		if (len < 2 || read_some(pkt + 4, len))
			return 0;
		for (i = 1; i < 4 + len - 1; i++)
			x ^= pkt[i];
		if (pkt[4 + len - 2] != PARITY || pkt[4 + len - 1] != x) {
			fprintf(stderr, "dvsi-dongle: bad packet dropped\n");
			continue;
		}
		len -= 2;	/* fields without parity */
		switch (pkt[3]) {
		case 0: rc = control(pkt + 4, len); break;
		case 1: rc = decode(pkt + 4, len); break;
		case 2: rc = encode(pkt + 4, len); break;
		default: fprintf(stderr, "dvsi-dongle: packet type %d not known\n", pkt[3]); break;
		}
		if (rc)
			return 0;
	}
}
