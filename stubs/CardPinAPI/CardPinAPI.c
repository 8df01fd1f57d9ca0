/*
 * Stand-in for the Sunyard pinpad's native library CardPinAPI.dll: a plain simulated device with
 * the five functions the library calls (cdecl). Its reader holds the card of card.txt in the
 * working directory (one key=value a line: track1, track2, pin), read afresh at each card read.
 * Built as CardPinAPI.dll.so, the name under which DllImport("CardPinAPI.dll") finds it.
 */
#include <ctype.h>
#include <stdio.h>
#include <string.h>

#define KEY_TYPES 4

static char keys[KEY_TYPES][33];

int Sunyard_initialize(void)
{
    return 1;
}

int Sunyard_getVersion(char *version)
{
    strcpy(version, "SY-P90-V1306B");
    return 1;
}

int Sunyard_getDetails(char *details)
{
    strcpy(details, "SUNYARD|SY88032157|P90");
    return 1;
}

/* Keeps a key of 32 hex digits for its type. */
int Sunyard_loadKey(int keyType, const char *keyValue)
{
    if (keyType < 0 || keyType >= KEY_TYPES || keyValue == NULL || strlen(keyValue) != 32)
        return 0;
    for (int i = 0; i < 32; i++)
        if (!isxdigit((unsigned char)keyValue[i]))
            return 0;
    strcpy(keys[keyType], keyValue);
    return 1;
}

/* Reads "name=" from card.txt into value (without the line end); 0 when absent. */
static int card_value(const char *name, char *value, size_t size)
{
    char line[256];
    size_t len = strlen(name);
    int found = 0;
    FILE *f = fopen("card.txt", "r");
    if (f == NULL)
        return 0;
    while (!found && fgets(line, sizeof line, f) != NULL) {
        if (strncmp(line, name, len) == 0 && line[len] == '=') {
            line[strcspn(line, "\r\n")] = '\0';
            snprintf(value, size, "%s", line + len + 1);
            found = 1;
        }
    }
    fclose(f);
    return found;
}

static int hex_value(char c)
{
    return isdigit((unsigned char)c) ? c - '0' : toupper((unsigned char)c) - 'A' + 10;
}

/* ISO 9564 format 0: the PIN field XOR the PAN field (rightmost 12 digits but the check digit). */
static void pin_block(const char *pin, const char *pan, char *out)
{
    char pin_field[17], pan_field[17] = "0000000000000000";
    size_t pin_len = strlen(pin), digits = strlen(pan) - 1;
    snprintf(pin_field, sizeof pin_field, "0%X%sFFFFFFFFFFFFFF", (unsigned)pin_len, pin);
    for (size_t i = 0; i < 12 && i < digits; i++)
        pan_field[15 - i] = pan[digits - 1 - i];
    for (int i = 0; i < 16; i++)
        sprintf(out + i, "%X", hex_value(pin_field[i]) ^ hex_value(pan_field[i]));
}

/*
 * Writes "1|<secureType>|<masked PAN>|<YYMM>|<track 2 as hex>|<name>|<PIN block as hex>" for the
 * card in the reader; 0 when there is no card or the cardholder enters no PIN.
 */
int Sunyard_getCardInfo(int timeout, int secureType, char *finalOutputData)
{
    char track1[128], track2[64], pins[64], pan[20], masked[20], name[64] = "", track2_hex[128], block[17];
    char *field, *end;
    size_t pan_len;
    if (!card_value("track1", track1, sizeof track1) || !card_value("track2", track2, sizeof track2)
        || !card_value("pin", pins, sizeof pins))
        return 0;
    pins[strcspn(pins, ",")] = '\0';
    if (pins[0] == '\0' || strlen(pins) > 12)
        return 0;

    pan_len = strcspn(track2, "=");
    if (pan_len < 11 || pan_len >= sizeof pan || track2[pan_len] != '=' || strlen(track2 + pan_len) < 5)
        return 0;
    memcpy(pan, track2, pan_len);
    pan[pan_len] = '\0';
    strcpy(masked, pan);
    memset(masked + 6, '*', pan_len - 10);

    field = strchr(track1, '^');
    if (field != NULL && (end = strchr(field + 1, '^')) != NULL)
        snprintf(name, sizeof name, "%.*s", (int)(end - field - 1), field + 1);

    for (size_t i = 0; track2[i] != '\0'; i++)
        sprintf(track2_hex + 2 * i, "%02X", (unsigned char)track2[i]);
    pin_block(pins, pan, block);

    snprintf(finalOutputData, 200, "1|%d|%s|%.4s|%s|%s|%s", secureType, masked, track2 + pan_len + 1,
             track2_hex, name, block);
    return 1;
}
