/* Stand-in for Kale's encoder SDK (LevelLock.dll), a device that can't be had here; only the
   calls that the service makes. The service registers the hotel's registration code with
   LV4_SetAuthCode. That is a licence check: no code is valid here, so the system is never
   authorized, and every card call refuses with 36 (Unmatched Authorized Code). */
#define UNMATCHED_AUTHORIZED_CODE 36

short LV4_InitializeSystem(short lock_type)
{
    return 0;
}

short LV4_SetAuthCode(unsigned char *reg_code, short work_sector, short show_sector_main, short show_ext_sector1,
                      short show_ext_sector2, short pub_door_sector, short extend_sector1, short extend_sector2,
                      short lift1, short lift2, short lift3, short lift4, short lift5, short lift6, short park_sector)
{
    return UNMATCHED_AUTHORIZED_CODE;
}

short LV3_ReadCardID(unsigned char *card_id)
{
    return UNMATCHED_AUTHORIZED_CODE;
}

short LV4_IssueGuestCard(unsigned char *room, unsigned char *suite, short *pub_door, unsigned char *option_no,
                         unsigned char *start_time, unsigned char *end_time, unsigned char *op_para,
                         unsigned char *week, short ext_room_amount)
{
    return UNMATCHED_AUTHORIZED_CODE;
}

short LV3_IssueBlankCard(void)
{
    return UNMATCHED_AUTHORIZED_CODE;
}

short LV3_ReadCardInfo(short lang, unsigned char *card_type, unsigned char *card_info)
{
    return UNMATCHED_AUTHORIZED_CODE;
}

short LV4_BeepOk(void)
{
    return 0;
}

short LV3_BeepOk(void)
{
    return 0;
}
