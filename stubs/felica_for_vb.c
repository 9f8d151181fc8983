/*
 * Stand-in for felica_for_vb, the vendor's native library for a USB card reader (a device that
 * is not to be had here). It holds only the functions that src/Form1.cs calls, so that the
 * program runs without the reader. The card "on the reader" is read at each call from the file
 * named by the environment variable FELICA_STUB_CARD: the IDm as 16 hex digits, then optionally
 * the PMm (16 hex digits) and the system codes (4 hex digits each); white space is skipped. No
 * file, or no IDm in it, means no card. Without FELICA_STUB_CARD no reader is attached.
 * Error codes are those of Form1's FelicaErrors and FelicaRWErrors tables.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define FELICA_LIBRARY_NOT_INITIALIZED 1005
#define FELICA_READER_WRITER_OPEN_AUTO_ERROR 1028
#define FELICA_READER_WRITER_NOT_OPENED 1029
#define FELICA_POLLING_ERROR 1036
#define FELICA_REQUEST_SYSTEM_CODE_ERROR 1061
#define RW_CARD_NOT_FOUND 157

#define MAX_SYSTEM_CODES 128

typedef unsigned char byte;

static int initialized = 0;
static int reader_open = 0;
static int last_error = 0;
static int last_rw_error = 0;

struct card {
	byte idm[8];
	byte pmm[8];
	int number_of_system_codes;
	byte system_codes[MAX_SYSTEM_CODES * 2];
};

static int fail(int error, int rw_error)
{
	last_error = error;
	last_rw_error = rw_error;
	return 0;
}

/* 1 when the library is initialised and, if reader is set, the reader is open; else sets the error. */
static int ready(int reader)
{
	if (!initialized)
		return fail(FELICA_LIBRARY_NOT_INITIALIZED, 0);
	if (reader && !reader_open)
		return fail(FELICA_READER_WRITER_NOT_OPENED, 0);
	return 1;
}

/* Reads the card file into bytes, two hex digits a byte; returns how many were read. */
static int read_card_bytes(byte *bytes, int size)
{
	const char *path = getenv("FELICA_STUB_CARD");
	FILE *file = path ? fopen(path, "r") : NULL;
	int count = 0, high = -1, c;

	if (file == NULL)
		return 0;
	while (count < size && (c = fgetc(file)) != EOF) {
		if (isspace(c))
			continue;
		if (!isxdigit(c))
			break;
		c = isdigit(c) ? c - '0' : tolower(c) - 'a' + 10;
		if (high < 0) {
			high = c;
		} else {
			bytes[count++] = (byte)(high << 4 | c);
			high = -1;
		}
	}
	fclose(file);
	return count;
}

/* 1 when a card is on the reader, with its IDm, PMm and system codes in card. */
static int read_card(struct card *card)
{
	byte bytes[16 + MAX_SYSTEM_CODES * 2];
	int count;

	memset(card, 0, sizeof(*card));
	memset(bytes, 0, sizeof(bytes));
	count = read_card_bytes(bytes, sizeof(bytes));
	if (count < 8)
		return 0;
	memcpy(card->idm, bytes, 8);
	memcpy(card->pmm, bytes + 8, 8);
	if (count > 16) {
		card->number_of_system_codes = (count - 16) / 2;
		memcpy(card->system_codes, bytes + 16, card->number_of_system_codes * 2);
	}
	return 1;
}

int initialize_library(void)
{
	initialized = 1;
	return 1;
}

int dispose_library(void)
{
	if (!ready(0))
		return 0;
	initialized = 0;
	reader_open = 0;
	return 1;
}

int get_version_information(char *version_information)
{
	if (!ready(0))
		return 0;
	strcpy(version_information, "stand-in 1.0");
	return 1;
}

int get_copyright_information(char *copyright_information)
{
	if (!ready(0))
		return 0;
	strcpy(copyright_information, "stubs/felica_for_vb.c");
	return 1;
}

int open_reader_writer_auto(void)
{
	if (!ready(0))
		return 0;
	if (getenv("FELICA_STUB_CARD") == NULL)
		return fail(FELICA_READER_WRITER_OPEN_AUTO_ERROR, 0);
	reader_open = 1;
	return 1;
}

int reader_writer_is_open(int *open_flag)
{
	if (!ready(0))
		return 0;
	*open_flag = reader_open;
	return 1;
}

int close_reader_writer(void)
{
	if (!ready(1))
		return 0;
	reader_open = 0;
	return 1;
}

int get_last_error_types(int *error_type, int *rw_error_type)
{
	*error_type = last_error;
	*rw_error_type = last_rw_error;
	return 1;
}

int rw_polling(byte *system_code, byte time_slot, byte *number_of_cards, byte *card_idm, byte *card_pmm)
{
	struct card card;

	if (!ready(1))
		return 0;
	if (!read_card(&card))
		return fail(FELICA_POLLING_ERROR, RW_CARD_NOT_FOUND);
	*number_of_cards = 1;
	memcpy(card_idm, card.idm, 8);
	memcpy(card_pmm, card.pmm, 8);
	return 1;
}

int rw_request_system_code(byte *card_idm, byte *number_of_system_codes, byte *system_code_list)
{
	struct card card;

	if (!ready(1))
		return 0;
	if (!read_card(&card) || memcmp(card.idm, card_idm, 8) != 0)
		return fail(FELICA_REQUEST_SYSTEM_CODE_ERROR, 0);
	*number_of_system_codes = (byte)card.number_of_system_codes;
	memcpy(system_code_list, card.system_codes, card.number_of_system_codes * 2);
	return 1;
}

int rw_check_firmware_version(byte module_number, byte *module_version)
{
	if (!ready(1))
		return 0;
	module_version[0] = 0;
	module_version[1] = 1;
	return 1;
}
