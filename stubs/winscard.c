/*
 * Stand-in for the Windows smart-card service (WinScard.dll) with its readers and cards, and for
 * kernel32's FreeLibrary, so that EasySmartCardApp runs under Mono on Linux. It is not the real service
 * and drives no device: it plays the readers and cards listed in the text file named by the
 * environment variable WINSCARD_READERS, read anew at each SCardListReaders and SCardConnect.
 * One reader a line, '#' starts a comment:
 *     reader name|UID hex|application AID hex|purse record hex
 * A name alone is a reader with no card; name and UID a card with no ISO 14443-4 layer (a Mifare
 * card); with an AID a card holding that application, which answers a purse read with the record.
 * The Makefile builds it as libWinScard.so and libkernel32.so. Signatures follow the DllImport
 * declarations in src/smartCard/SmartCardAPI.cs, in the Windows ABI: 32-bit LONG and DWORD,
 * pointer-sized handles.
 */
#define _DEFAULT_SOURCE
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t LONG;
typedef uint32_t DWORD;
typedef intptr_t SCARDHANDLE;

#define SCARD_S_SUCCESS              ((LONG)0x00000000)
#define SCARD_E_INVALID_HANDLE       ((LONG)0x80100003)
#define SCARD_E_INSUFFICIENT_BUFFER  ((LONG)0x80100008)
#define SCARD_E_UNKNOWN_READER       ((LONG)0x80100009)
#define SCARD_E_NO_SMARTCARD         ((LONG)0x8010000C)
#define SCARD_E_NOT_TRANSACTED       ((LONG)0x80100016)
#define SCARD_E_NO_READERS_AVAILABLE ((LONG)0x8010002E)
#define SCARD_PROTOCOL_T1            2

#define MAX_BYTES 254

struct reader {
    char name[256];
    unsigned char uid[MAX_BYTES], aid[MAX_BYTES], purse[MAX_BYTES];
    size_t uid_length, aid_length, purse_length; /* no UID: no card; no AID: no ISO 14443-4 layer */
};

/* An established context, or a connected card with a copy of its reader's line. */
struct handle {
    struct handle *next;
    SCARDHANDLE id;
    int is_card;
    struct reader reader;
};

static struct handle *handles;
static SCARDHANDLE last_id;

static struct handle *add_handle(int is_card)
{
    struct handle *h = calloc(1, sizeof *h);
    h->id = ++last_id;
    h->is_card = is_card;
    h->next = handles;
    handles = h;
    return h;
}

static struct handle *find_handle(SCARDHANDLE id, int is_card)
{
    struct handle *h;
    for (h = handles; h; h = h->next)
        if (h->id == id && h->is_card == is_card)
            return h;
    return NULL;
}

static LONG remove_handle(SCARDHANDLE id, int is_card)
{
    struct handle **p;
    for (p = &handles; *p; p = &(*p)->next) {
        if ((*p)->id == id && (*p)->is_card == is_card) {
            struct handle *h = *p;
            *p = h->next;
            free(h);
            return SCARD_S_SUCCESS;
        }
    }
    return SCARD_E_INVALID_HANDLE;
}

static char *trim(char *text)
{
    size_t length;
    while (isspace((unsigned char)*text))
        text++;
    length = strlen(text);
    while (length > 0 && isspace((unsigned char)text[length - 1]))
        text[--length] = '\0';
    return text;
}

/* Parses the next '|' field of *rest as hex bytes; a missing field gives none. */
static size_t next_hex_field(char **rest, unsigned char *out)
{
    char *field = strsep(rest, "|");
    char pair[3] = { 0 };
    size_t n = 0;
    if (!field)
        return 0;
    field = trim(field);
    while (n < MAX_BYTES && isxdigit((unsigned char)field[0]) && isxdigit((unsigned char)field[1])) {
        memcpy(pair, field, 2);
        out[n++] = (unsigned char)strtoul(pair, NULL, 16);
        field += 2;
    }
    return n;
}

static FILE *open_readers(void)
{
    const char *path = getenv("WINSCARD_READERS");
    return path ? fopen(path, "r") : NULL;
}

/* Reads the file's next reader into *r; returns 0 at the file's end. */
static int next_reader(FILE *file, struct reader *r)
{
    char line[1024];
    while (fgets(line, sizeof line, file)) {
        char *rest = line;
        char *name;
        line[strcspn(line, "#\r\n")] = '\0';
        name = trim(strsep(&rest, "|"));
        if (*name == '\0')
            continue;
        snprintf(r->name, sizeof r->name, "%s", name);
        r->uid_length = next_hex_field(&rest, r->uid);
        r->aid_length = next_hex_field(&rest, r->aid);
        r->purse_length = next_hex_field(&rest, r->purse);
        return 1;
    }
    return 0;
}

LONG SCardEstablishContext(DWORD scope, void *reserved1, void *reserved2, SCARDHANDLE *context)
{
    *context = add_handle(0)->id;
    return SCARD_S_SUCCESS;
}

LONG SCardReleaseContext(SCARDHANDLE context)
{
    return remove_handle(context, 0);
}

/* Writes the reader names as a multi-string ending in a double NUL; with no buffer, only its length. */
LONG SCardListReaders(SCARDHANDLE context, const char *groups, char *readers, DWORD *length)
{
    char list[8192];
    size_t used = 0;
    struct reader r;
    FILE *file;
    if (!find_handle(context, 0))
        return SCARD_E_INVALID_HANDLE;
    file = open_readers();
    while (file && next_reader(file, &r) && used + strlen(r.name) + 2 <= sizeof list) {
        strcpy(list + used, r.name);
        used += strlen(r.name) + 1;
    }
    if (file)
        fclose(file);
    if (used == 0)
        return SCARD_E_NO_READERS_AVAILABLE;
    list[used++] = '\0';
    if (readers && *length < used) {
        *length = used;
        return SCARD_E_INSUFFICIENT_BUFFER;
    }
    if (readers)
        memcpy(readers, list, used);
    *length = used;
    return SCARD_S_SUCCESS;
}

LONG SCardFreeMemory(SCARDHANDLE context, const void *memory)
{
    return SCARD_S_SUCCESS;
}

LONG SCardConnect(SCARDHANDLE context, const char *name, DWORD share_mode, DWORD protocols,
                  SCARDHANDLE *card, DWORD *active_protocol)
{
    struct reader r;
    struct handle *h;
    FILE *file;
    int found = 0;
    if (!find_handle(context, 0))
        return SCARD_E_INVALID_HANDLE;
    file = name ? open_readers() : NULL;
    while (file && !found && next_reader(file, &r))
        found = strcmp(r.name, name) == 0;
    if (file)
        fclose(file);
    if (!found)
        return SCARD_E_UNKNOWN_READER;
    if (r.uid_length == 0)
        return SCARD_E_NO_SMARTCARD;
    h = add_handle(1);
    h->reader = r;
    *card = h->id;
    *active_protocol = SCARD_PROTOCOL_T1;
    return SCARD_S_SUCCESS;
}

LONG SCardDisconnect(SCARDHANDLE card, DWORD disposition)
{
    return remove_handle(card, 1);
}

/* Answers a command from the card's data, with the status word as the last two bytes. */
LONG SCardTransmit(SCARDHANDLE card, const void *send_pci, const unsigned char *command,
                   DWORD command_length, void *receive_pci, unsigned char *answer, DWORD *answer_length)
{
    static const unsigned char get_uid[] = { 0xFF, 0xCA, 0x00, 0x00 };
    static const unsigned char select_application[] = { 0x00, 0xA4, 0x04, 0x00 };
    static const unsigned char read_purse[] = { 0x80, 0x30 };
    struct handle *h = find_handle(card, 1);
    const struct reader *r;
    const unsigned char *data = NULL;
    size_t data_length = 0;
    unsigned int status;
    if (!h)
        return SCARD_E_INVALID_HANDLE;
    r = &h->reader;
    if (command_length >= 4 && memcmp(command, get_uid, 4) == 0) {
        data = r->uid;
        data_length = r->uid_length;
        status = 0x9000;
    } else if (r->aid_length == 0) {
        return SCARD_E_NOT_TRANSACTED;
    } else if (command_length >= 5 && memcmp(command, select_application, 4) == 0) {
        status = command[4] == r->aid_length && command_length >= 5 + r->aid_length
                 && memcmp(command + 5, r->aid, r->aid_length) == 0 ? 0x9000 : 0x6A82;
    } else if (command_length >= 2 && memcmp(command, read_purse, 2) == 0) {
        data = r->purse;
        data_length = r->purse_length;
        status = r->purse_length ? 0x9000 : 0x6985;
    } else {
        status = 0x6D00;
    }
    if (*answer_length < data_length + 2)
        return SCARD_E_INSUFFICIENT_BUFFER;
    if (data_length)
        memcpy(answer, data, data_length);
    answer[data_length] = (unsigned char)(status >> 8);
    answer[data_length + 1] = (unsigned char)status;
    *answer_length = data_length + 2;
    return SCARD_S_SUCCESS;
}

/* kernel32's FreeLibrary: there is no library to free; nonzero is success. */
int FreeLibrary(void *module)
{
    return 1;
}
