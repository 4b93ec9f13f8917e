/* Stand-in for Neflock's encoder SDK (LockSDK.dll), a device that can't be had here. It holds the
   one card on the reader, blank at start; only the calls that the service makes. Like the SDK, it
   writes into the caller's buffers without knowing their size: an 8-digit serial, the lock number
   and the times as given, "yyyy-MM-dd HH:mm:ss". */
#include <stdio.h>
#include <string.h>

#define INVALID_CARD -3

static int blank = 1;
static unsigned serial = 0x3A5C1000;
static char card_serial[16], room[16], checkin[32], checkout[32];

int TP_Configuration(short lock_type)
{
    return 1;
}

int TP_MakeGuestCard(char *card_snr, const char *room_no, const char *checkin_time, const char *checkout_time, short flags)
{
    snprintf(card_serial, sizeof card_serial, "%08X", ++serial);
    snprintf(room, sizeof room, "%s", room_no);
    snprintf(checkin, sizeof checkin, "%s", checkin_time);
    snprintf(checkout, sizeof checkout, "%s", checkout_time);
    blank = 0;
    strcpy(card_snr, card_serial);
    return 1;
}

int TP_ReadGuestCard(char *card_snr, char *room_no, char *checkin_time, char *checkout_time)
{
    if (blank)
        return INVALID_CARD;
    strcpy(card_snr, card_serial);
    strcpy(room_no, room);
    strcpy(checkin_time, checkin);
    strcpy(checkout_time, checkout);
    return 1;
}

int TP_CancelCard(char *card_snr)
{
    if (blank)
        return INVALID_CARD;
    strcpy(card_snr, card_serial);
    blank = 1;
    return 1;
}
