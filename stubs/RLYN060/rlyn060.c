/* RLYN060 stand-in: a plain native stand-in for the reader's device driver Data\RLYN060.dll, for the tests and
 * for callers without the reader. It is not the maker's driver. It has only the functions that the public calls of
 * Velnoro.Devices.Reader.RLYN060 reach.
 * The "finger" is an 8-bit binary PGM (P5, at most 512x480) named by the environment variable RLYN060_IMAGE: a finger
 * is pressed while that file can be read, and a capture reads it. A template (498 bytes) is 'Y', a kind byte
 * (1 = one capture, 2 = for register) and the mean grey of 16 x 31 cells of the image. The enroll database is the file
 * SetDatabasePath names: records of id, finger number, manager flag and template.
 * Build: gcc -shared -fPIC -o libRLYN060.so rlyn060.c (Velnoro.Devices.dll.config maps the DllImport name to it). */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define FPDATA_SIZE 498
#define CELLS (FPDATA_SIZE - 2)
#define ROWS 16
#define COLS 31
#define MAX_IDNUMBER 100000
#define MAX_FPNUMBER 10
#define REG_MAX 100000
#define ERR_SUCCESS 0
#define ERR_INVALID_ID -2
#define ERR_INVALID_TEMPLATE -3
#define ERR_NOT_USBDEV -6
#define ERR_INVALID_PARAMETER -7
#define ERR_FAIL_INIT_ENGINE -8
#define ERR_FAIL_FILE_IO -13
#define ERR_ENROLLED_FINGER -15
#define ERR_INVALID_FINGERNUM -16
#define ERR_FAIL_MATCH -17
#define ERR_NOT_ENROLLED -18
#define ERR_DUPLICATED -21
#define ERR_NO_FINGER_DETECTED -31
#define ERR_FP_FULL -32

typedef struct { int32_t id, finger, manager; uint8_t tpl[FPDATA_SIZE]; } record;

static int opened;
static char dbpath[4096];

static FILE *open_image(void)
{
	const char *name = getenv("RLYN060_IMAGE");
	return name ? fopen(name, "rb") : NULL;
}

static int valid(const uint8_t *t) { return t && t[0] == 'Y' && (t[1] == 1 || t[1] == 2); }

/* Two templates are of one finger when their cells differ by less than 8 grey levels on average. */
static int same_finger(const uint8_t *a, const uint8_t *b)
{
	long diff = 0;
	for (int i = 2; i < FPDATA_SIZE; i++) diff += abs(a[i] - b[i]);
	return diff < 8L * CELLS;
}

int YN060_Initialize(void) { opened = 1; return ERR_SUCCESS; }

int YN060_Uninitialize(void) { opened = 0; return ERR_SUCCESS; }

int YN060_SetDatabasePath(const char *path)
{
	FILE *f;
	if (!path || strlen(path) >= sizeof dbpath) return ERR_INVALID_PARAMETER;
	if (!(f = fopen(path, "ab"))) return ERR_FAIL_FILE_IO;
	fclose(f);
	strcpy(dbpath, path);
	return ERR_SUCCESS;
}

int YN060_IsFingerPress(int *pressed)
{
	FILE *f;
	if (!opened) return ERR_NOT_USBDEV;
	f = open_image();
	*pressed = f != NULL;
	if (f) fclose(f);
	return ERR_SUCCESS;
}

int YN060_CaptureFingerImage(uint8_t *image, int *width, int *height, int *detect)
{
	int w, h, max, ok;
	FILE *f;
	if (!opened) return ERR_NOT_USBDEV;
	*detect = 0;
	if (!(f = open_image())) return ERR_NO_FINGER_DETECTED;
	ok = fscanf(f, "P5 %d %d %d", &w, &h, &max) == 3 && max == 255 && w > 0 && h > 0 && w <= 512 && h <= 480
		&& fgetc(f) != EOF && fread(image, 1, (size_t)w * h, f) == (size_t)w * h;
	fclose(f);
	if (!ok) return ERR_FAIL_FILE_IO;
	*width = w;
	*height = h;
	*detect = 1;
	return ERR_SUCCESS;
}

int YN060_CreateTemplate(const uint8_t *image, int width, int height, uint8_t *tpl)
{
	if (!opened) return ERR_FAIL_INIT_ENGINE;
	if (!image || !tpl || width < COLS || height < ROWS || width > 512 || height > 480) return ERR_INVALID_PARAMETER;
	tpl[0] = 'Y';
	tpl[1] = 1;
	for (int r = 0; r < ROWS; r++)
		for (int c = 0; c < COLS; c++) {
			long sum = 0, n = 0;
			for (int y = r * height / ROWS; y < (r + 1) * height / ROWS; y++)
				for (int x = c * width / COLS; x < (c + 1) * width / COLS; x++, n++) sum += image[y * width + x];
			tpl[2 + r * COLS + c] = (uint8_t)(sum / n);
		}
	return ERR_SUCCESS;
}

int YN060_GetTemplateForRegister(const uint8_t *t1, const uint8_t *t2, const uint8_t *t3, uint8_t *reg)
{
	if (!opened) return ERR_FAIL_INIT_ENGINE;
	if (!valid(t1) || !valid(t2) || !valid(t3) || !reg) return ERR_INVALID_TEMPLATE;
	if (!same_finger(t1, t2) || !same_finger(t1, t3) || !same_finger(t2, t3)) return ERR_FAIL_MATCH;
	reg[0] = 'Y';
	reg[1] = 2;
	for (int i = 2; i < FPDATA_SIZE; i++) reg[i] = (uint8_t)((t1[i] + t2[i] + t3[i]) / 3);
	return ERR_SUCCESS;
}

/* Turns a template into the register form that Enroll stores. */
int YN060_ConvertTemplate(const uint8_t *from, uint8_t *to)
{
	if (!opened) return ERR_FAIL_INIT_ENGINE;
	if (!valid(from) || !to) return ERR_INVALID_TEMPLATE;
	memmove(to, from, FPDATA_SIZE);
	to[1] = 2;
	return ERR_SUCCESS;
}

/* On ERR_DUPLICATED the id, finger number and manager flag of the enrolled match are written back. */
int YN060_Enroll(const uint8_t *tpl, int *id, int *finger, int *manager)
{
	record r;
	long count = 0;
	FILE *f;
	if (!opened) return ERR_FAIL_INIT_ENGINE;
	if (!valid(tpl)) return ERR_INVALID_TEMPLATE;
	if (*id < 0 || *id >= MAX_IDNUMBER) return ERR_INVALID_ID;
	if (*finger < 0 || *finger >= MAX_FPNUMBER) return ERR_INVALID_FINGERNUM;
	if (!dbpath[0] || !(f = fopen(dbpath, "rb"))) return ERR_FAIL_FILE_IO;
	for (; fread(&r, sizeof r, 1, f) == 1; count++) {
		if (r.id == *id && r.finger == *finger) { fclose(f); return ERR_ENROLLED_FINGER; }
		if (same_finger(r.tpl, tpl)) {
			fclose(f);
			*id = r.id;
			*finger = r.finger;
			*manager = r.manager;
			return ERR_DUPLICATED;
		}
	}
	fclose(f);
	if (count >= REG_MAX) return ERR_FP_FULL;
	memset(&r, 0, sizeof r);
	r.id = *id;
	r.finger = *finger;
	r.manager = *manager;
	memcpy(r.tpl, tpl, FPDATA_SIZE);
	if (!(f = fopen(dbpath, "ab"))) return ERR_FAIL_FILE_IO;
	count = fwrite(&r, sizeof r, 1, f);
	return fclose(f) == 0 && count == 1 ? ERR_SUCCESS : ERR_FAIL_FILE_IO;
}

int YN060_RemoveTemplate(int id, int finger)
{
	char tmp[4096 + 4];
	record r;
	int found = 0;
	FILE *in, *out;
	if (!opened) return ERR_FAIL_INIT_ENGINE;
	if (!dbpath[0] || !(in = fopen(dbpath, "rb"))) return ERR_FAIL_FILE_IO;
	snprintf(tmp, sizeof tmp, "%s.new", dbpath);
	if (!(out = fopen(tmp, "wb"))) { fclose(in); return ERR_FAIL_FILE_IO; }
	while (fread(&r, sizeof r, 1, in) == 1)
		if (r.id == id && r.finger == finger) found = 1;
		else fwrite(&r, sizeof r, 1, out);
	fclose(in);
	if (fclose(out) != 0 || !found) { remove(tmp); return found ? ERR_FAIL_FILE_IO : ERR_NOT_ENROLLED; }
	return rename(tmp, dbpath) == 0 ? ERR_SUCCESS : ERR_FAIL_FILE_IO;
}

int YN060_RemoveAll(void)
{
	FILE *f;
	if (!opened) return ERR_FAIL_INIT_ENGINE;
	if (!dbpath[0] || !(f = fopen(dbpath, "wb"))) return ERR_FAIL_FILE_IO;
	fclose(f);
	return ERR_SUCCESS;
}

/* The stand-in's sensor needs no calibration: these only answer whether the sensor is open. */
int YN060_AdjustBrightness(void) { return opened ? ERR_SUCCESS : ERR_NOT_USBDEV; }

int YN060_AdjustSensor(void) { return opened ? ERR_SUCCESS : ERR_NOT_USBDEV; }
