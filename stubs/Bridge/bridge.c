/*
 * Stand-in for Bridge.dll, the vendor's native USB bridge library that
 * 013_TouchController/src/MaxBridge.cs and 008_MatrixInfoControl's MatrixInfoViewModel
 * (DrawImage) call through P/Invoke. There is no bridge board and no touch controller here:
 * this library plays the MaxBridge board and the chip behind it.
 *
 * The chip reports itself as a MAX11871 rev G (chip id byte 0x57, which
 * ProtocolBase.DecodeChipIDAndRev decodes as the V4 part, revision "G"), firmware v1.07 build 258,
 * protocol 7, so Device picks ProtocolMax11871P7. The bridge version string holds "MaxBridge".
 * The chip has 20 drive (Tx) and 12 sense (Rx) channels and 4 discrete buttons, the sizes the
 * P7 configuration classes use. Its flash starts with factory blocks built from the panel
 * geometry below; everything else it answers is computed from the request and the kept state:
 *  - commands arrive as MaxBridge builds them: command word, length in words, data words;
 *  - reports go out through the data callback as [0, total<<4|cur, id, length in words, data],
 *    cut into packets of 62 data bytes (at most 15); a report longer than one such message is
 *    sent as several, all but the last with length 0xFFFF (MaxBridge joins them);
 *  - configuration blocks, lookup tables and the image factor table that are written are kept
 *    and read back; Max_Flash keeps the image and Max_ReadFlashCRC returns the same CRC-16
 *    (poly 0xA001, init 0) that Shared.Crc16 computes;
 *  - while the chip runs, a thread sends a raw image (report mode 0) or a touch report (mode 1
 *    basic, 2 extended) every 10-20 ms: a fixed gradient plus one simulated finger that moves
 *    over the panel.
 * Only one board is simulated; BoardID is not checked.
 *
 * Build: make (gives libBridge.so; Mono maps "Bridge.dll" to it, see Makefile).
 */
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define EXPORT __attribute__((visibility("default")))

typedef void (*error_cb_t)(const char *msg);
typedef void (*data_cb_t)(unsigned char *buf, int len);

/* ---- chip identity ---- */
#define FW_MINOR 7
#define FW_MAJOR 1
#define FW_PROTOCOL 7
#define CHIP_ID_BYTE 0x57
#define FW_BUILD 0x0102
#define MAX_TX 20
#define MAX_RX 12
#define MAX_BUTTONS 4
#define PANEL_TX 16            /* factory panel: 16 x 10 channels connected */
#define PANEL_RX 10
static const char BRIDGE_VERSION[] = "MaxBridge stand-in v1.0";

/* ---- MTP wire ids (Shared.MTPCommandID / MTPReportID) ---- */
#define RPT_TOUCH_CONFIG 0x0102
#define RPT_PRIVATE_CONFIG 0x0104
#define RPT_SYS_INFO 0x0108
#define RPT_CALIBRATION 0x0111
#define RPT_REPORT_MODE 0x0119
#define RPT_POWER_MODE 0x0121
#define RPT_SENSITIVITY 0x0125
#define RPT_FRAME_RATE 0x0127
#define RPT_LOOKUP_TABLE 0x0131
#define RPT_FIRMWARE_VERSION 0x0140
#define RPT_SCAN_FREQ 0x0142
#define RPT_IFT_CHECKSUM 0x0147
#define RPT_GPIO 0x0161
#define RPT_SYSTEM_STATUS 0x01A0
#define RPT_RAW_IMAGE 0x0800
#define RPT_TOUCH_BASIC 0x0801
#define RPT_TOUCH_EXTENDED 0x0802
#define RPT_INVALID_COMMAND 0xBADC
#define STATUS_RESET 0x0001    /* ChipStatusReportCode.CSR_RESET */

/* ---- flash layout sizes (P7 classes: TouchConfigMax11871P7, PrivateConfigMax11871P7, ...) ---- */
#define TOUCH_CFG_SIZE 84
#define PRIVATE_CFG_SIZE 46
#define CALIB_SIZE 100
#define LUT_SIZE 16
#define IFT_WORDS 2048
#define FLASH_SIZE (256 * 1024)
/* offsets in the touch configuration block */
#define TC_TX_COUNT 2
#define TC_RX_COUNT 3
#define TC_FRAME_RATE 4
#define TC_REPORT_MODE 8
#define TC_MAX_FINGER 9
#define TC_TX_MAP 10
#define TC_RX_MAP (TC_TX_MAP + MAX_TX)
#define TC_BUTTONS (TC_RX_MAP + MAX_RX)
#define TC_RANGE_X (TC_BUTTONS + 2 * MAX_BUTTONS)
#define TC_RANGE_Y (TC_RANGE_X + 2)
#define TC_SENSITIVITY (TC_RANGE_Y + 4)
#define TC_POWER_MODE (TC_SENSITIVITY + 2)
#define TC_SCAN_FREQ (TC_POWER_MODE + 2)

/* ---- packets ---- */
#define PKT_DATA 62
#define PKT_MAX 15
#define MSG_MAX (PKT_DATA * PKT_MAX)            /* id, length and data of one message */
#define OUT_PKTS 256
#define QUEUE_LEN 64
#define CMD_MAX 4096
#define BOOT_MS 50

static pthread_mutex_t mtx = PTHREAD_MUTEX_INITIALIZER;
static pthread_mutex_t life_mtx = PTHREAD_MUTEX_INITIALIZER;   /* orders connect and disconnect */
static pthread_cond_t cond = PTHREAD_COND_INITIALIZER;
static pthread_t chip_thread;
static int thread_running, thread_stop;

static error_cb_t error_cb;
static data_cb_t data_cb;

/* bridge and chip state */
static int connected, powered, bootloader, fw_valid = 1, factory_done;
static long long boot_done_at;                  /* > 0 while the chip boots */
static struct { int n; unsigned char b[CMD_MAX]; } queue[QUEUE_LEN];
static int q_head, q_count;

/* flash-kept state */
static unsigned char touch_cfg[TOUCH_CFG_SIZE], private_cfg[PRIVATE_CFG_SIZE], calib[CALIB_SIZE];
static unsigned char lut[2][LUT_SIZE];
static uint16_t ift[IFT_WORDS];
static int ift_len = IFT_WORDS;
static unsigned char flash[FLASH_SIZE];
static unsigned char *tf_config;
static int tf_config_len;

/* registers, reloaded from the configuration at each boot */
static uint16_t report_mode, power_mode, sensitivity, frame_rate, scan_freq, gpio, baseline_mode;
static uint16_t status_word;
static int scanning;
static unsigned frame_count;
static long long next_frame_at;
static int16_t baseline[MAX_TX][MAX_RX];

/* packets built under the lock, delivered by the chip thread after unlocking */
static struct { int n; unsigned char b[PKT_DATA + 2]; } out[OUT_PKTS];
static int out_count;

static long long now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (long long)ts.tv_sec * 1000 + ts.tv_nsec / 1000000;
}

static uint16_t rd16(const unsigned char *p) { return (uint16_t)(p[0] | (p[1] << 8)); }
static void wr16(unsigned char *p, unsigned v) { p[0] = (unsigned char)v; p[1] = (unsigned char)(v >> 8); }

/* Same CRC as Shared.Crc16.Calculate(IList<byte>): reflected poly 0xA001, start 0. */
static uint16_t crc16(const unsigned char *p, size_t n)
{
    uint16_t crc = 0;
    for (size_t i = 0; i < n; i++) {
        crc ^= p[i];
        for (int b = 0; b < 8; b++)
            crc = (crc & 1) ? (uint16_t)((crc >> 1) ^ 0xA001) : (uint16_t)(crc >> 1);
    }
    return crc;
}

/* Block checksum of the factory blocks: 16-bit sum of the bytes before it, stored last. */
static void seal_block(unsigned char *blk, int size)
{
    unsigned sum = 0;
    for (int i = 0; i < size - 2; i++)
        sum += blk[i];
    wr16(blk + size - 2, sum);
}

/* Factory flash: configuration for the PANEL_TX x PANEL_RX panel, erased image factor table. */
static void factory_init(void)
{
    unsigned char *t = touch_cfg;
    memset(t, 0, sizeof touch_cfg);
    wr16(t + 0, FW_PROTOCOL);                   /* config id */
    t[TC_TX_COUNT] = PANEL_TX;
    t[TC_RX_COUNT] = PANEL_RX;
    wr16(t + TC_FRAME_RATE, 60);                /* active frame rate */
    wr16(t + TC_FRAME_RATE + 2, 20);            /* idle frame rate */
    t[TC_REPORT_MODE] = 1;                      /* basic touch reports */
    t[TC_MAX_FINGER] = 10;
    for (int i = 0; i < MAX_TX; i++)
        t[TC_TX_MAP + i] = (unsigned char)(i < PANEL_TX ? i : 255);
    for (int i = 0; i < MAX_RX; i++)
        t[TC_RX_MAP + i] = (unsigned char)(i < PANEL_RX ? i : 255);
    for (int i = 0; i < MAX_BUTTONS; i++)
        wr16(t + TC_BUTTONS + 2 * i, 0xFFFF);   /* no discrete buttons */
    wr16(t + TC_RANGE_X, 1080);
    wr16(t + TC_RANGE_Y, 1920);
    t[TC_POWER_MODE] = 2;                       /* PowerMode.Active */
    t[TC_POWER_MODE + 1] = 10;                  /* idle out */
    wr16(t + TC_SCAN_FREQ, 1000);               /* tenths of kHz */
    wr16(t + TC_SCAN_FREQ + 2, 1200);
    wr16(t + TC_SCAN_FREQ + 4, 800);
    seal_block(touch_cfg, TOUCH_CFG_SIZE);

    memset(private_cfg, 0, sizeof private_cfg);
    seal_block(private_cfg, PRIVATE_CFG_SIZE);
    memset(calib, 0, sizeof calib);
    seal_block(calib, CALIB_SIZE);
    for (int k = 0; k < 2; k++) {
        memset(lut[k], 0, LUT_SIZE);
        seal_block(lut[k], LUT_SIZE);
    }
    for (int i = 0; i < IFT_WORDS; i++)
        ift[i] = 0xFFFF;
    ift_len = IFT_WORDS;
    memset(flash, 0xFF, sizeof flash);
    factory_done = 1;
}

static int cfg_tx(void) { int n = touch_cfg[TC_TX_COUNT]; return n > MAX_TX ? MAX_TX : n; }
static int cfg_rx(void) { int n = touch_cfg[TC_RX_COUNT]; return n > MAX_RX ? MAX_RX : n; }

/* ---- report output ---- */
static void queue_message(unsigned id, unsigned len_field, const unsigned char *data, int n)
{
    unsigned char msg[MSG_MAX];
    wr16(msg, id);
    wr16(msg + 2, len_field);
    memcpy(msg + 4, data, (size_t)n);
    int total = (n + 4 + PKT_DATA - 1) / PKT_DATA;
    for (int cur = 1; cur <= total && out_count < OUT_PKTS; cur++) {
        int off = (cur - 1) * PKT_DATA, k = n + 4 - off;
        if (k > PKT_DATA)
            k = PKT_DATA;
        out[out_count].b[0] = 0;
        out[out_count].b[1] = (unsigned char)((total << 4) | cur);
        memcpy(out[out_count].b + 2, msg + off, (size_t)k);
        out[out_count].n = k + 2;
        out_count++;
    }
}

static void send_report(unsigned id, const unsigned char *data, int n)
{
    const int chunk = MSG_MAX - 4;
    while (n > chunk) {
        queue_message(id, 0xFFFF, data, chunk);
        data += chunk;
        n -= chunk;
    }
    queue_message(id, (unsigned)n / 2, data, n);
}

static void send_word(unsigned id, unsigned v)
{
    unsigned char b[2];
    wr16(b, v);
    send_report(id, b, 2);
}

/* ---- chip behaviour ---- */
static void load_registers(void)
{
    report_mode = touch_cfg[TC_REPORT_MODE];
    power_mode = touch_cfg[TC_POWER_MODE];
    sensitivity = rd16(touch_cfg + TC_SENSITIVITY);
    frame_rate = rd16(touch_cfg + TC_FRAME_RATE);
    scan_freq = rd16(touch_cfg + TC_SCAN_FREQ);
    gpio = 0;
    baseline_mode = 0;
    memset(baseline, 0, sizeof baseline);
    scanning = 1;
    frame_count = 0;
}

static void start_boot(void)
{
    boot_done_at = now_ms() + BOOT_MS;
    q_count = 0;
}

static int chip_ready(void)
{
    return connected && powered && fw_valid && !bootloader && boot_done_at == 0;
}

/* Finger position in 1/256 channel units; 0 when no finger is on the panel. */
static int finger(int tx, int rx, int *fy, int *fx)
{
    unsigned t = frame_count;
    if (tx < 2 || rx < 2 || (t / 300) % 3 == 2)
        return 0;
    unsigned px = 2 * 120, py = 2 * 170;        /* bounce periods in frames */
    unsigned a = t % px, b = t % py;
    if (a > px / 2) a = px - a;
    if (b > py / 2) b = py - b;
    *fx = (int)(a * (unsigned)(rx - 1) * 256 / (px / 2));
    *fy = (int)(b * (unsigned)(tx - 1) * 256 / (py / 2));
    return 1;
}

static int pixel(int i, int j, int has, int fy, int fx, int noise)
{
    int v = 1000 + 10 * i + 5 * j;
    if (noise) {
        unsigned h = (unsigned)(i * 73856093) ^ (unsigned)(j * 19349663) ^ (frame_count * 83492791u);
        v += (int)((h >> 7) % 7) - 3;
    }
    if (has) {
        long long dy = i * 256 - fy, dx = j * 256 - fx;
        v += (int)(600LL * 65536 / (65536 + dy * dy + dx * dx));
    }
    return v;
}

static void send_frame(void)
{
    int tx = cfg_tx(), rx = cfg_rx(), fy = 0, fx = 0;
    int has = finger(tx, rx, &fy, &fx);
    unsigned char b[4 + 24 * 10 + 2 * (MAX_TX * MAX_RX + MAX_BUTTONS) + 8];
    int n;

    frame_count++;
    if (report_mode == 0) {
        b[0] = 0;                               /* status */
        b[1] = calib[0];                        /* calibration id */
        wr16(b + 2, frame_count);
        n = 4;
        for (int i = 0; i < tx; i++)
            for (int j = 0; j < rx; j++) {
                int v = pixel(i, j, has, fy, fx, 1);
                if (baseline_mode)
                    v -= baseline[i][j];
                wr16(b + n, (unsigned)(v & 0xFFFF));
                n += 2;
            }
        for (int k = 0; k < MAX_BUTTONS; k++)
            if (rd16(touch_cfg + TC_BUTTONS + 2 * k) != 0xFFFF) {
                wr16(b + n, (unsigned)(100 + (int)((frame_count + k) % 5)));
                n += 2;
            }
        send_report(RPT_RAW_IMAGE, b, n);
        return;
    }
    int size = report_mode == 2 ? 24 : 8;
    memset(b, 0, sizeof b);
    b[0] = (unsigned char)(has ? 0xC1 : 0x00);  /* touch count, tip switch and contact bits */
    wr16(b + 4, frame_count);
    n = 6;
    if (has) {
        unsigned x = (unsigned)fx * rd16(touch_cfg + TC_RANGE_X) / (unsigned)((rx - 1) * 256);
        unsigned y = (unsigned)fy * rd16(touch_cfg + TC_RANGE_Y) / (unsigned)((tx - 1) * 256);
        b[n] = 0;                               /* touch id */
        wr16(b + n + 2, x & 0x1FFF);
        wr16(b + n + 4, y & 0x1FFF);
        wr16(b + n + 6, (unsigned)(pixel(fy / 256, fx / 256, 1, fy, fx, 0) - pixel(fy / 256, fx / 256, 0, 0, 0, 0)));
        n += size;
    }
    send_report(report_mode == 2 ? RPT_TOUCH_EXTENDED : RPT_TOUCH_BASIC, b, n);
}

static int frame_period(void)
{
    int rate = frame_rate & 0xFF, ms = rate ? 1000 / rate : 16;
    return ms < 10 ? 10 : ms > 20 ? 20 : ms;
}

/* Image factor table record: word offset (bit 15 marks the last), data words, word sum. */
static int download_ift(const unsigned char *d, int words)
{
    if (words < 2)
        return -1;
    uint16_t sum = 0;
    for (int i = 0; i < words - 1; i++)
        sum = (uint16_t)(sum + rd16(d + 2 * i));
    if (sum != rd16(d + 2 * (words - 1)))
        return -1;
    unsigned nn = rd16(d), off = nn & 0x7FFF, cnt = (unsigned)words - 2;
    if (off + cnt > IFT_WORDS)
        return -1;
    for (unsigned i = 0; i < cnt; i++)
        ift[off + i] = rd16(d + 2 + 2 * i);
    if (nn & 0x8000)
        ift_len = (int)(off + cnt);
    return 0;
}

static void set_block(unsigned char *blk, int size, const unsigned char *d, int n, unsigned cmd)
{
    if (n != size)
        send_word(RPT_INVALID_COMMAND, cmd);
    else
        memcpy(blk, d, (size_t)size);
}

static void process_command(const unsigned char *c, int n)
{
    if (n < 2)
        return;
    unsigned cmd = rd16(c), words = n >= 4 ? rd16(c + 2) : 0;
    const unsigned char *d = c + 4;
    int dn = (int)words * 2;
    if (4 + dn > n) {                           /* length word longer than the frame */
        send_word(RPT_INVALID_COMMAND, cmd);
        return;
    }
    unsigned arg = dn >= 2 ? rd16(d) : 0;
    unsigned char b[16];

    switch (cmd) {
    case 0x01: set_block(touch_cfg, TOUCH_CFG_SIZE, d, dn, cmd); break;
    case 0x02: send_report(RPT_TOUCH_CONFIG, touch_cfg, TOUCH_CFG_SIZE); break;
    case 0x03: set_block(private_cfg, PRIVATE_CFG_SIZE, d, dn, cmd); break;
    case 0x04: send_report(RPT_PRIVATE_CONFIG, private_cfg, PRIVATE_CFG_SIZE); break;
    case 0x10: set_block(calib, CALIB_SIZE, d, dn, cmd); break;
    case 0x11: send_report(RPT_CALIBRATION, calib, CALIB_SIZE); break;
    case 0x30:                                  /* table type, then the table */
        if (dn == 2 + LUT_SIZE && arg < 2)
            memcpy(lut[arg], d + 2, LUT_SIZE);
        else
            send_word(RPT_INVALID_COMMAND, cmd);
        break;
    case 0x31:
        if (dn == 2 && arg < 2)
            send_report(RPT_LOOKUP_TABLE, lut[arg], LUT_SIZE);
        else
            send_word(RPT_INVALID_COMMAND, cmd);
        break;
    case 0x08:                                  /* serial number: unit, date, lot, hour, minute, die x/y */
        memset(b, 0, sizeof b);
        wr16(b, 1);
        wr16(b + 2, 14 | (3 << 5) | (24 << 9));
        wr16(b + 4, 0x4A17);
        b[6] = 10;
        b[7] = 42;
        wr16(b + 8, 12);
        wr16(b + 10, 7);
        send_report(RPT_SYS_INFO, b, 12);
        break;
    case 0x40:
        b[0] = FW_MINOR; b[1] = FW_MAJOR; b[2] = FW_PROTOCOL; b[3] = CHIP_ID_BYTE;
        wr16(b + 4, FW_BUILD);
        send_report(RPT_FIRMWARE_VERSION, b, 6);
        break;
    case 0x18: report_mode = (uint16_t)arg; break;
    case 0x19: send_word(RPT_REPORT_MODE, report_mode); break;
    case 0x20: power_mode = (uint16_t)arg; break;       /* sense keys, if sent, are not used */
    case 0x21: send_word(RPT_POWER_MODE, power_mode); break;
    case 0x24: sensitivity = (uint16_t)arg; break;
    case 0x25: send_word(RPT_SENSITIVITY, sensitivity); break;
    case 0x26: frame_rate = (uint16_t)arg; break;
    case 0x27: send_word(RPT_FRAME_RATE, frame_rate); break;
    case 0x41: scan_freq = (uint16_t)arg; break;
    case 0x42: send_word(RPT_SCAN_FREQ, scan_freq); break;
    case 0x60: gpio = (uint16_t)arg; break;
    case 0x61: send_word(RPT_GPIO, gpio); break;
    case 0x28: baseline_mode = (uint16_t)arg; break;
    case 0x34: {                                /* reset baseline: take the current image */
        int tx = cfg_tx(), rx = cfg_rx(), fy = 0, fx = 0, has = finger(tx, rx, &fy, &fx);
        for (int i = 0; i < tx; i++)
            for (int j = 0; j < rx; j++)
                baseline[i][j] = (int16_t)pixel(i, j, has, fy, fx, 0);
        break;
    }
    case 0x46:
        if (download_ift(d, (int)words) != 0)
            send_word(RPT_INVALID_COMMAND, cmd);
        break;
    case 0x47: {
        uint16_t sum = 0;
        for (int i = 0; i < ift_len; i++)
            sum = (uint16_t)(sum + ift[i]);
        send_word(RPT_IFT_CHECKSUM, sum);
        break;
    }
    case 0x50: scanning = 0; break;
    case 0x51: scanning = 1; break;
    case 0xA0:
        send_word(RPT_SYSTEM_STATUS, status_word);
        status_word &= (uint16_t)~STATUS_RESET;
        break;
    case 0xE8: case 0xE9: case 0xE9E9:          /* reload, reset, reset pin pulse */
        start_boot();
        break;
    /* accepted settings that the stand-in does not model: gain, offset, phase delay,
       smooth mode, raw image stage, tracking/move threshold, offset mode, tuning mode */
    case 0x12: case 0x14: case 0x16: case 0x1A: case 0x29: case 0x43: case 0x45:
    case 0x48: case 0xEA:
        break;
    default:
        send_word(RPT_INVALID_COMMAND, cmd);
        break;
    }
}

/* Under Mono the first callback attaches the chip thread to the runtime, and the runtime's
   shutdown waits for attached threads to end: so the thread also ends when the host shuts down. */
static int host_shutting_down(void)
{
    static int (*is_shutting_down)(void);
    static int looked;
    if (!looked) {
        *(void **)&is_shutting_down = dlsym(RTLD_DEFAULT, "mono_runtime_is_shutting_down");
        looked = 1;
    }
    return is_shutting_down && is_shutting_down();
}

static void *chip_main(void *arg)
{
    (void)arg;
    pthread_mutex_lock(&mtx);
    while (!thread_stop && !host_shutting_down()) {
        long long now = now_ms();
        out_count = 0;
        if (boot_done_at && now >= boot_done_at) {
            boot_done_at = 0;
            load_registers();
            status_word |= STATUS_RESET;
            send_word(RPT_SYSTEM_STATUS, status_word);
            next_frame_at = now + frame_period();
        } else if (chip_ready() && q_count) {
            static unsigned char cmd[CMD_MAX];
            int n = queue[q_head].n;
            memcpy(cmd, queue[q_head].b, (size_t)n);
            q_head = (q_head + 1) % QUEUE_LEN;
            q_count--;
            process_command(cmd, n);
        } else if (chip_ready() && scanning && power_mode != 0 && now >= next_frame_at) {
            send_frame();
            next_frame_at = now + frame_period();
        } else {
            long long until = now + 100;
            if (boot_done_at && boot_done_at < until)
                until = boot_done_at;
            if (chip_ready() && scanning && power_mode != 0 && next_frame_at < until)
                until = next_frame_at;
            struct timespec ts;
            clock_gettime(CLOCK_REALTIME, &ts);
            long long ns = ts.tv_nsec + (until - now) * 1000000LL;
            ts.tv_sec += (time_t)(ns / 1000000000LL);
            ts.tv_nsec = (long)(ns % 1000000000LL);
            pthread_cond_timedwait(&cond, &mtx, &ts);
            continue;
        }
        data_cb_t cb = data_cb;
        pthread_mutex_unlock(&mtx);
        for (int i = 0; i < out_count; i++)
            if (cb)
                cb(out[i].b, out[i].n);
        pthread_mutex_lock(&mtx);
    }
    pthread_mutex_unlock(&mtx);
    return NULL;
}

static void report_error(const char *fmt, unsigned v)
{
    char msg[160];
    error_cb_t cb;
    snprintf(msg, sizeof msg, fmt, v);
    pthread_mutex_lock(&mtx);
    cb = error_cb;
    pthread_mutex_unlock(&mtx);
    if (cb)
        cb(msg);
}

/* ---- exported API (signatures as MaxBridge.cs declares them) ---- */
EXPORT int Max_Initialize(unsigned pid, unsigned vid, unsigned boardID, unsigned busType, unsigned busAddr,
                          unsigned busFreq, int useArduino, error_cb_t errorCb, void *touchCb, data_cb_t dataCb)
{
    (void)pid; (void)vid; (void)boardID; (void)busType; (void)busAddr; (void)busFreq; (void)useArduino;
    (void)touchCb;                              /* touch data only arrives as reports */
    pthread_mutex_lock(&mtx);
    error_cb = errorCb;
    data_cb = dataCb;
    pthread_mutex_unlock(&mtx);
    return 0;
}

/* Raw-data-only bridge: touch processing stays on the host, so loading reports TOUCH_DLL_LOAD_OK. */
EXPORT int Max_LoadTouchFusion(int ver, int encryption, const char *cfgPath)
{
    (void)ver; (void)encryption; (void)cfgPath;
    return 0;
}

EXPORT int Max_LoadTouchDLL(int ver, const char *cfgPath)
{
    (void)ver; (void)cfgPath;
    return 0;
}

/* The caller frees the returned copy with Marshal.FreeHGlobal (free() under Mono). */
EXPORT int Max_GetTFConfig(unsigned char **config, int *len)
{
    int ret = 1;
    pthread_mutex_lock(&mtx);
    *config = NULL;
    *len = 0;
    if (tf_config_len > 0 && (*config = malloc((size_t)tf_config_len)) != NULL) {
        memcpy(*config, tf_config, (size_t)tf_config_len);
        *len = tf_config_len;
        ret = 0;
    }
    pthread_mutex_unlock(&mtx);
    return ret;
}

EXPORT int Max_SetTFConfig(const unsigned char *config, int len)
{
    unsigned char *copy;
    if (len <= 0 || (copy = malloc((size_t)len)) == NULL)
        return 1;
    memcpy(copy, config, (size_t)len);
    pthread_mutex_lock(&mtx);
    free(tf_config);
    tf_config = copy;
    tf_config_len = len;
    pthread_mutex_unlock(&mtx);
    return 0;
}

/* 3: bridge and chip connected (the bridge powers the chip and waits for it to boot). */
EXPORT int Max_Connect(unsigned boardID, const char *usbID, int checkBoardID)
{
    (void)boardID; (void)usbID; (void)checkBoardID;
    pthread_mutex_lock(&life_mtx);
    pthread_mutex_lock(&mtx);
    if (!factory_done)
        factory_init();
    if (!powered || !connected) {
        powered = 1;
        bootloader = 0;
        boot_done_at = 0;
        q_count = 0;
        load_registers();
        next_frame_at = now_ms();
    }
    connected = 1;
    if (!thread_running) {
        thread_stop = 0;
        if (pthread_create(&chip_thread, NULL, chip_main, NULL) != 0) {
            connected = 0;
            pthread_mutex_unlock(&mtx);
            pthread_mutex_unlock(&life_mtx);
            return 1;
        }
        thread_running = 1;
    }
    pthread_mutex_unlock(&mtx);
    pthread_mutex_unlock(&life_mtx);
    return 3;
}

EXPORT int Max_Disconnect(unsigned boardID)
{
    (void)boardID;
    pthread_mutex_lock(&life_mtx);
    pthread_mutex_lock(&mtx);
    int join = thread_running;
    connected = 0;
    powered = 0;
    bootloader = 0;
    boot_done_at = 0;
    q_count = 0;
    thread_stop = 1;
    thread_running = 0;
    pthread_cond_broadcast(&cond);
    pthread_mutex_unlock(&mtx);
    if (join) {
        if (pthread_equal(pthread_self(), chip_thread))
            pthread_detach(chip_thread);
        else
            pthread_join(chip_thread, NULL);
    }
    pthread_mutex_unlock(&life_mtx);
    return 0;
}

EXPORT int Max_SendCmd(unsigned boardID, const unsigned char *cmd, unsigned cmdSize)
{
    (void)boardID;
    int ret = 0;
    pthread_mutex_lock(&mtx);
    if (!connected)
        ret = 1;
    else if (!powered || !fw_valid || bootloader)
        ret = 2;
    else if (cmdSize < 2 || cmdSize > CMD_MAX || q_count == QUEUE_LEN)
        ret = 3;
    else {
        int k = (q_head + q_count) % QUEUE_LEN;
        memcpy(queue[k].b, cmd, cmdSize);
        queue[k].n = (int)cmdSize;
        q_count++;
        pthread_cond_broadcast(&cond);
    }
    pthread_mutex_unlock(&mtx);
    if (ret == 2)
        report_error("ERROR|Chip did not acknowledge command 0x%04X|Bridge|Tx", cmdSize >= 2 ? rd16(cmd) : 0);
    return ret;
}

/* Hex holds the whole image: bytes address .. address+size-1 are written there. */
EXPORT int Max_Flash(unsigned boardID, unsigned address, const unsigned char *hex, unsigned size)
{
    (void)boardID;
    int ret = 1;
    pthread_mutex_lock(&mtx);
    if (connected && bootloader && (unsigned long long)address + size <= FLASH_SIZE) {
        memcpy(flash + address, hex + address, size);
        if (size > 0)
            fw_valid = 1;
        ret = 0;
    }
    pthread_mutex_unlock(&mtx);
    return ret;
}

EXPORT const char *Max_GetBridgeVersion(unsigned boardID)
{
    (void)boardID;
    return BRIDGE_VERSION;
}

EXPORT int Max_IsBoardConnected(unsigned boardID)
{
    (void)boardID;
    pthread_mutex_lock(&mtx);
    int ret = connected && powered;
    pthread_mutex_unlock(&mtx);
    return ret;
}

/* Power on boots the chip, which then sends its status report with the reset bit. */
EXPORT int Max_PowerChip(unsigned boardID, unsigned power)
{
    (void)boardID;
    int ret = 0;
    pthread_mutex_lock(&mtx);
    if (!connected)
        ret = 1;
    else if (!power) {
        powered = 0;
        bootloader = 0;
        boot_done_at = 0;
        q_count = 0;
    } else if (!powered) {
        powered = 1;
        if (fw_valid)
            start_boot();
    }
    pthread_cond_broadcast(&cond);
    pthread_mutex_unlock(&mtx);
    return ret;
}

/* Resetting the bridge releases the boot pin and drops the chip supply until the next power on. */
EXPORT int Max_ResetBridge(unsigned boardID)
{
    (void)boardID;
    pthread_mutex_lock(&mtx);
    int ret = connected ? 0 : 1;
    bootloader = 0;
    powered = 0;
    boot_done_at = 0;
    q_count = 0;
    pthread_mutex_unlock(&mtx);
    return ret;
}

EXPORT int Max_EnterBootLoader(unsigned boardID, int erase)
{
    (void)boardID;
    int ret = 1;
    pthread_mutex_lock(&mtx);
    if (connected && powered) {
        bootloader = 1;
        boot_done_at = 0;
        q_count = 0;
        if (erase) {
            memset(flash, 0xFF, sizeof flash);
            fw_valid = 0;
        }
        ret = 0;
    }
    pthread_mutex_unlock(&mtx);
    return ret;
}

EXPORT int Max_ExitBootLoader(unsigned boardID)
{
    (void)boardID;
    int ret = 1;
    pthread_mutex_lock(&mtx);
    if (connected && bootloader) {
        bootloader = 0;
        if (fw_valid)
            start_boot();
        ret = 0;
    }
    pthread_cond_broadcast(&cond);
    pthread_mutex_unlock(&mtx);
    return ret;
}

EXPORT unsigned short Max_ReadFlashCRC(unsigned boardID, int strAddr, int len)
{
    (void)boardID;
    unsigned short crc = 0;
    pthread_mutex_lock(&mtx);
    if (connected && bootloader && strAddr >= 0 && len >= 0 && (long long)strAddr + len <= FLASH_SIZE)
        crc = crc16(flash + strAddr, (size_t)len);
    pthread_mutex_unlock(&mtx);
    return crc;
}

/* ---- DrawImage: the MatrixInfo pixel view, drawn into a Bgra32 buffer ----
 * Layout as MatrixInfoViewModel sizes it: cells 40x25 on a 41x26 pitch; column ids on top, row
 * ids on the left; optional Tx/Rx label row and column; averages below and right of the grid;
 * vertical self-cap columns right of it; horizontal self-cap, button, self-cap button and button
 * noise rows stacked below, 27 pixels each. */
static const unsigned char FONT[][5] = {   /* 3x5 glyphs: 0-9, '-', 'T', 'x', 'R' */
    {7, 5, 5, 5, 7}, {2, 6, 2, 2, 7}, {7, 1, 7, 4, 7}, {7, 1, 7, 1, 7}, {5, 5, 7, 1, 1},
    {7, 4, 7, 1, 7}, {7, 4, 7, 5, 7}, {7, 1, 1, 2, 2}, {7, 5, 7, 5, 7}, {7, 5, 7, 1, 7},
    {0, 0, 7, 0, 0}, {7, 2, 2, 2, 2}, {0, 5, 2, 5, 0}, {6, 5, 6, 5, 5}};

typedef struct { unsigned char *px; int w, h; } canvas;

static void fill(canvas *c, int x, int y, int rw, int rh, uint32_t argb)
{
    for (int yy = y < 0 ? 0 : y; yy < y + rh && yy < c->h; yy++)
        for (int xx = x < 0 ? 0 : x; xx < x + rw && xx < c->w; xx++)
            memcpy(c->px + ((size_t)yy * c->w + xx) * 4, &argb, 4);   /* little endian: B G R A */
}

static int glyph(char ch)
{
    const char *set = "0123456789-TxR", *p = ch ? strchr(set, ch) : NULL;
    return p ? (int)(p - set) : -1;
}

static void text(canvas *c, int x, int y, int rw, int rh, const char *s, uint32_t argb)
{
    int n = (int)strlen(s), sc = 2;
    if (n * 4 * sc - sc > rw || 5 * sc > rh)
        sc = 1;
    int tw = n * 4 * sc - sc, x0 = x + (rw - tw) / 2, y0 = y + (rh - 5 * sc) / 2;
    for (int k = 0; k < n; k++) {
        int g = glyph(s[k]);
        if (g < 0)
            continue;
        for (int r = 0; r < 5; r++)
            for (int col = 0; col < 3; col++)
                if (FONT[g][r] & (4 >> col))
                    fill(c, x0 + k * 4 * sc + col * sc, y0 + r * sc, sc, sc, argb);
    }
}

static double sqrt_(double v)
{
    double r = v > 1 ? v : 1;
    if (v <= 0)
        return 0;
    for (int i = 0; i < 30; i++)
        r = 0.5 * (r + v / r);
    return r;
}

/* Shared.PseudoColor.GetColor */
static uint32_t pseudo_color(double k)
{
    double a, b, cc;
    k = k > 1 ? 1 : k < 0 ? 0 : k;
    if (k < 0.5) {
        cc = sqrt_(.25 - k * k);
        b = sqrt_(.25 - (.5 - k) * (.5 - k));
        a = 0;
    } else {
        cc = 0;
        b = sqrt_(.25 - (k - .5) * (k - .5));
        a = sqrt_(.25 - (1 - k) * (1 - k));
    }
    return 0xFF000000u | ((uint32_t)(unsigned char)(a * 510) << 16) | ((uint32_t)(unsigned char)(b * 510) << 8)
           | (uint32_t)(unsigned char)(cc * 510);
}

#define WHITE 0xFFFFFFFFu
#define BLACK 0xFF000000u
#define YELLOW 0xFFFFFF00u

static void cell(canvas *c, int x, int y, int value, double norm)
{
    char s[16];
    fill(c, x, y, 40, 25, pseudo_color(norm));
    snprintf(s, sizeof s, "%d", value);
    text(c, x, y, 40, 25, s, norm > 0.05 ? BLACK : WHITE);
}

static void label(canvas *c, int x, int y, int rw, const char *prefix, int v, uint32_t color)
{
    char s[16];
    fill(c, x, y, rw, 25, 0);
    snprintf(s, sizeof s, "%s%d", prefix, v);
    text(c, x, y, rw, 25, s, color);
}

/* One strip: h rows of w cells, each row on its own line (or column when vertical). */
static void strip(canvas *c, int x, int y, int h, int w, const int *data, int vertical)
{
    int lo = 0, hi = 0;
    if (!data || h <= 0 || w <= 0)
        return;
    for (int i = 0; i < h * w; i++) {
        if (i == 0 || data[i] < lo) lo = data[i];
        if (i == 0 || data[i] > hi) hi = data[i];
    }
    for (int i = 0; i < h; i++)
        for (int j = 0; j < w; j++) {
            int v = data[i * w + j];
            double norm = hi > lo ? (double)(v - lo) / (hi - lo) : 0;
            if (vertical)
                cell(c, x + i * 41, y + j * 26, v, norm);
            else
                cell(c, x + j * 41, y + i * 27, v, norm);
        }
}

EXPORT int DrawImage(int clearImage, int portrait, int w, int h, int txCount, int rxCount,
                     const unsigned char *rowID, const unsigned char *txLabel, const int *rowAvg,
                     const unsigned char *colID, const unsigned char *rxLabel, const int *colAvg,
                     const int *rawData, const double *normalizedValue, unsigned char *pixelData,
                     int hSelfHeight, int hSelfWidth, const int *hSelfCapData,
                     int vSelfHeight, int vSelfWidth, const int *vSelfCapData,
                     int buttonHeight, int buttonWidth, const int *buttonData,
                     int selfCapTxButtonHeight, int selfCapTxButtonWidth, const int *selfCapTxButton,
                     int selfCapRxButtonHeight, int selfCapRxButtonWidth, const int *selfCapRxButton,
                     int buttonNoiseHeight, int buttonNoiseWidth, const int *buttonNoise)
{
    canvas c = {pixelData, w, h};
    int rows = txCount, cols = rxCount;
    const char *rowPrefix = portrait ? "Tx" : "Rx", *colPrefix = portrait ? "Rx" : "Tx";
    int offX = 40 + (txLabel ? 45 : 0), offY = 30 + (rxLabel ? 27 : 0);

    if (!pixelData || w <= 0 || h <= 0)
        return -1;
    if (clearImage)
        memset(pixelData, 0, (size_t)w * h * 4);

    for (int j = 0; j < cols; j++) {
        if (colID)
            label(&c, offX + j * 41, 0, 40, "", colID[j], WHITE);
        if (rxLabel)
            label(&c, offX + j * 41, 30, 40, colPrefix, rxLabel[j], WHITE);
        if (rowAvg)
            label(&c, offX + j * 41, offY + rows * 26 + 10, 40, "", rowAvg[j], YELLOW);
    }
    for (int i = 0; i < rows; i++) {
        if (rowID)
            label(&c, 0, offY + i * 26, 35, "", rowID[i], WHITE);
        if (txLabel)
            label(&c, 40, offY + i * 26, 40, rowPrefix, txLabel[i], WHITE);
        if (colAvg)
            label(&c, offX + cols * 41 + 10, offY + i * 26, 40, "", colAvg[i], YELLOW);
        for (int j = 0; rawData && normalizedValue && j < cols; j++)
            cell(&c, offX + j * 41, offY + i * 26, rawData[i * cols + j], normalizedValue[i * cols + j]);
    }

    strip(&c, offX + cols * 41 + 50, offY, vSelfHeight, vSelfWidth, vSelfCapData, 1);
    int y = offY + rows * 26 + 35;
    strip(&c, offX, y, hSelfHeight, hSelfWidth, hSelfCapData, 0);
    y += hSelfHeight * 27;
    strip(&c, offX, y, buttonHeight, buttonWidth, buttonData, 0);
    y += buttonHeight * 27;
    strip(&c, offX, y, selfCapTxButtonHeight, selfCapTxButtonWidth, selfCapTxButton, 0);
    y += selfCapTxButtonHeight * 27;
    strip(&c, offX, y, selfCapRxButtonHeight, selfCapRxButtonWidth, selfCapRxButton, 0);
    y += selfCapRxButtonHeight * 27;
    strip(&c, offX, y, buttonNoiseHeight, buttonNoiseWidth, buttonNoise, 0);
    return 0;
}
