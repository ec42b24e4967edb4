/*
 * Stand-in for Windows' USB/HID API (setupapi.dll, hid.dll, kernel32.dll, user32.dll) and for
 * the USB-PMC device behind it (VID 1B45, PID 1011). Neither exists off Windows: this library
 * exports just the functions the program P/Invokes, with the layouts of its C# declarations as
 * Mono marshals them (strings are UTF-8), and emulates one USB-PMC at one HID device path.
 * The device keeps its own state and answers the reports that src/USBPMCProtocol.cs documents.
 * The last error is errno, which Mono reads for SetLastError.
 */
#include <errno.h>
#include <stdint.h>
#include <string.h>
#include <strings.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_SEM_TIMEOUT 121
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_MR_MID_NOT_FOUND 317

#define REPORT_LENGTH 65
#define KEYS_PER_REPORT 16
#define LAYERS 4
#define OUTPUTS 6
#define SETTINGS 6
#define MAX_ERRORS 15

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { int32_t cbSize; GUID InterfaceClassGuid; int32_t Flags; void *Reserved; } SP_DEVICE_INTERFACE_DATA;
typedef struct { int32_t Size; uint16_t VendorID, ProductID, VersionNumber; } HIDD_ATTRIBUTES;

static const GUID hid_guid = { 0x4D1E55B2, 0xF16F, 0x11CF, { 0x88, 0xCB, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 } };
static const char device_path[] = "\\\\?\\hid#vid_1b45&pid_1011#stand-in#{4d1e55b2-f16f-11cf-88cb-001111000030}";
static int hid_class_set, other_class_set, notification;

/* ---- the USB-PMC ---- */

static const char version[] = "USB-PMC stand-in 1.0";
static const uint8_t setting_cmd[SETTINGS] = { 16, 17, 18, 19, 20, 64 };
static const uint16_t setting_max[SETTINGS] = { 1, 6, 1, 3, 31, 1 };

struct settings { uint16_t value[SETTINGS]; uint16_t output[OUTPUTS]; };
#define FACTORY_SETTINGS { { 0, 0, 1, 1, 11, 0 }, { 0 } }
static const struct settings factory = FACTORY_SETTINGS;
static struct settings current = FACTORY_SETTINGS, saved = FACTORY_SETTINGS, reset_config = FACTORY_SETTINGS;

struct layer { uint8_t rows, cols; uint8_t keys[64][2]; };
static struct layer layers[LAYERS] = { [0 ... LAYERS - 1] = { 8, 8, { { 0 } } } };

static uint8_t errors[MAX_ERRORS][4];
static int error_count;

static struct { int open; uint8_t answer[REPORT_LENGTH]; int answered; } pmc;

/* Runs one output report; fills the answer's value and data. Returns 0 done, 1 refused. */
static int run(const uint8_t *r, uint8_t *a)
{
    uint8_t cmd = r[1], arg = r[2];
    uint16_t value = r[3] | r[4] << 8;
    const uint8_t *data = r + 5;
    uint8_t *out = a + 5;
    struct settings *bank = arg == 16 ? &saved : arg == 17 ? &reset_config : NULL;
    int i, first = data[0], n = data[1];

    switch (cmd) {
    case 1:
        memcpy(out, version, sizeof version);
        return 0;
    case 2:
        a[3] = error_count;
        memcpy(out, errors, sizeof errors[0] * error_count);
        return 0;
    case 32:
        if (arg >= LAYERS || (value != (8 | 8 << 8) && value != (6 | 10 << 8)) || n > KEYS_PER_REPORT || first + n > (value & 0xff) * (value >> 8))
            return 1;
        layers[arg].rows = value & 0xff;
        layers[arg].cols = value >> 8;
        memcpy(layers[arg].keys[first], data + 2, 2 * n);
        return 0;
    case 33:
        if (arg >= LAYERS || first >= layers[arg].rows * layers[arg].cols)
            return 1;
        if (n > KEYS_PER_REPORT)
            n = KEYS_PER_REPORT;
        if (first + n > layers[arg].rows * layers[arg].cols)
            n = layers[arg].rows * layers[arg].cols - first;
        a[3] = layers[arg].rows;
        a[4] = layers[arg].cols;
        out[0] = first;
        out[1] = n;
        memcpy(out + 2, layers[arg].keys[first], 2 * n);
        return 0;
    case 80:
        if ((value & 0x7fff) >= OUTPUTS || arg > 1)
            return 1;
        if (arg == 0)
            current.output[value & 0x7fff] = value >> 15;
        else
            value |= current.output[value & 0x7fff] << 15;
        a[3] = value & 0xff;
        a[4] = value >> 8;
        return 0;
    case 96:
        if (!bank)
            return 1;
        *bank = current;
        return 0;
    case 97:
        if (!bank)
            return 1;
        current = *bank;
        return 0;
    case 99:
        if (arg == 16)
            current = reset_config;
        else if (arg == 17)
            reset_config = factory;
        else
            return 1;
        return 0;
    case 102:
        if (arg >= LAYERS || value >= LAYERS)
            return 1;
        layers[arg] = layers[value];
        return 0;
    case 103:
        return 0;
    }

    for (i = 0; i < SETTINGS && setting_cmd[i] != cmd; i++)
        ;
    if (i == SETTINGS || arg > 1 || (arg == 0 && value > setting_max[i]))
        return 1;
    if (arg == 0)
        current.value[i] = value;
    a[3] = current.value[i] & 0xff;
    a[4] = current.value[i] >> 8;
    return 0;
}

/* ---- kernel32.dll ---- */

void *CreateFile(const char *name, uint32_t access, int32_t share, void *security, int32_t creation, int32_t flags, void *template_file)
{
    if (!name || strcasecmp(name, device_path) != 0) {
        errno = ERROR_FILE_NOT_FOUND;
        return (void *)-1;
    }
    pmc.open++;
    return &pmc;
}

int CloseHandle(void *handle)
{
    if (handle == &pmc && pmc.open > 0) {
        pmc.open--;
        return 1;
    }
    errno = ERROR_INVALID_HANDLE;
    return 0;
}

int WriteFile(void *handle, const uint8_t *buffer, int32_t length, int32_t *written, void *overlapped)
{
    if (handle != &pmc || pmc.open == 0) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    if (length != REPORT_LENGTH) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    memset(pmc.answer, 0, REPORT_LENGTH);
    pmc.answer[1] = buffer[1];
    pmc.answer[2] = run(buffer, pmc.answer);
    if (pmc.answer[2] != 0) {
        if (error_count == MAX_ERRORS)
            memmove(errors[0], errors[1], sizeof errors[0] * --error_count);
        memcpy(errors[error_count++], buffer + 1, 4);
    }
    pmc.answered = 1;
    *written = length;
    return 1;
}

int ReadFile(void *handle, uint8_t *buffer, int32_t length, int32_t *read, void *overlapped)
{
    if (handle != &pmc || pmc.open == 0) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    if (!pmc.answered) {
        errno = ERROR_SEM_TIMEOUT;
        return 0;
    }
    if (length != REPORT_LENGTH) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    memcpy(buffer, pmc.answer, REPORT_LENGTH);
    pmc.answered = 0;
    *read = length;
    return 1;
}

int FormatMessage(int32_t flags, int64_t *source, int32_t code, int32_t language, char *buffer, int32_t size, int32_t arguments)
{
    const char *text;

    switch (code) {
    case ERROR_FILE_NOT_FOUND: text = "The system cannot find the file specified.\r\n"; break;
    case ERROR_INVALID_HANDLE: text = "The handle is invalid.\r\n"; break;
    case ERROR_INVALID_PARAMETER: text = "The parameter is incorrect.\r\n"; break;
    case ERROR_SEM_TIMEOUT: text = "The semaphore timeout period has expired.\r\n"; break;
    case ERROR_INSUFFICIENT_BUFFER: text = "The data area passed to a system call is too small.\r\n"; break;
    case ERROR_NO_MORE_ITEMS: text = "No more data is available.\r\n"; break;
    default:
        errno = ERROR_MR_MID_NOT_FOUND;
        return 0;
    }
    if (!buffer || size <= (int32_t)strlen(text)) {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    strcpy(buffer, text);
    return strlen(text);
}

/* ---- hid.dll ---- */

void HidD_GetHidGuid(GUID *guid)
{
    *guid = hid_guid;
}

int HidD_GetAttributes(void *handle, HIDD_ATTRIBUTES *attributes)
{
    if (handle != &pmc || pmc.open == 0) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    attributes->VendorID = 0x1B45;
    attributes->ProductID = 0x1011;
    attributes->VersionNumber = 0x0100;
    return 1;
}

/* ---- setupapi.dll: the HID class holds the one device path ---- */

void *SetupDiGetClassDevs(const GUID *guid, void *enumerator, void *parent, int32_t flags)
{
    return memcmp(guid, &hid_guid, sizeof hid_guid) == 0 ? (void *)&hid_class_set : (void *)&other_class_set;
}

int SetupDiEnumDeviceInterfaces(void *set, void *info, const GUID *guid, int32_t index, SP_DEVICE_INTERFACE_DATA *data)
{
    if (set != &hid_class_set || index != 0 || memcmp(guid, &hid_guid, sizeof hid_guid) != 0) {
        errno = ERROR_NO_MORE_ITEMS;
        return 0;
    }
    data->InterfaceClassGuid = hid_guid;
    data->Flags = 1;
    return 1;
}

int SetupDiGetDeviceInterfaceDetail(void *set, SP_DEVICE_INTERFACE_DATA *data, uint8_t *detail, int32_t size, int32_t *required, void *info)
{
    int32_t need = 4 + sizeof device_path;

    if (required)
        *required = need;
    if (!detail || size < need) {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    memcpy(detail + 4, device_path, sizeof device_path);
    return 1;
}

int SetupDiDestroyDeviceInfoList(void *set)
{
    return 1;
}

/* ---- user32.dll ---- */

void *RegisterDeviceNotification(void *recipient, const int32_t *filter, int32_t flags)
{
    if (!filter || filter[1] != 5) {
        errno = ERROR_INVALID_PARAMETER;
        return NULL;
    }
    return &notification;
}

int UnregisterDeviceNotification(void *handle)
{
    if (handle != &notification) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    return 1;
}
