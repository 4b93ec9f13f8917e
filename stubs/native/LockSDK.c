/* Stand-in for Neflock's encoder SDK (LockSDK.dll), a device that can't be had here. It holds the
   one card on the reader, blank at start; only the calls that the service makes. Each text buffer
   that the service hands in holds 16 bytes: at most 15 characters and the NUL, so times are kept
   in a short form ("2024-03-05 14:00:00" is "24-03-05 14:00"). */
#include <stdio.h>
#include <string.h>

#define INVALID_CARD -3

static int blank = 1;
static unsigned serial = 0x3A5C1000;
static char card_serial[16], room[16], checkin[16], checkout[16];

static void short_time(char *to, const char *time)
{
    snprintf(to, 16, "%.14s", strlen(time) > 2 ? time + 2 : time);
}

int TP_Configuration(short lock_type)
{
    return 1;
}

int TP_MakeGuestCard(char *card_snr, const char *room_no, const char *checkin_time, const char *checkout_time, short flags)
{
    snprintf(card_serial, sizeof card_serial, "%08X", ++serial);
    snprintf(room, sizeof room, "%s", room_no);
    short_time(checkin, checkin_time);
    short_time(checkout, checkout_time);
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
