/* Stand-in for felica_for_vb.dll, the native library of a FeliCa card reader/writer,
   and for the reader itself, which this machine lacks.
   FELICA_IDM: the IDm (16 hex digits) of the card lying on the reader; unset, no card.
   FELICA_FAIL: the name of the one function that fails, returning 0. */
#include <stdlib.h>
#include <string.h>
#include <stdio.h>

struct polling {
    unsigned char *system_code;
    unsigned char time_slot;
};

struct card_information {
    unsigned char *card_idm;
    unsigned char *card_pmm;
};

static unsigned char succeeds(const char *name)
{
    const char *fail = getenv("FELICA_FAIL");
    return fail == NULL || strcmp(fail, name) != 0;
}

unsigned char initialize_library(void) { return succeeds("initialize_library"); }
unsigned char dispose_library(void) { return succeeds("dispose_library"); }
unsigned char open_reader_writer_auto(void) { return succeeds("open_reader_writer_auto"); }
unsigned char close_reader_writer(void) { return succeeds("close_reader_writer"); }

unsigned char polling_and_get_card_information(struct polling *polling, unsigned char *number_of_cards,
                                               struct card_information *card_information)
{
    const char *idm = getenv("FELICA_IDM");
    (void)polling;
    if (idm == NULL || strlen(idm) != 16 || strspn(idm, "0123456789abcdefABCDEF") != 16) {
        *number_of_cards = 0;
        return 0;
    }
    for (int i = 0; i < 8; i++) {
        sscanf(idm + 2 * i, "%2hhx", &card_information->card_idm[i]);
    }
    *number_of_cards = 1;
    return 1;
}
