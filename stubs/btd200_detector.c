/*
 * Stand-in for the BTD-200 lightning detector on the server's serial port. The device is not here:
 * this plain program makes a pseudo-terminal, links it as the given port name (e.g. /dev/ttyUSB9,
 * which Mono's SerialPort.GetPortNames lists) and speaks the BTD-200 serial frames the server expects,
 * from its own state: clock, counters and the configuration below.
 *
 *   btd200-detector /dev/ttyUSB9
 *
 * It answers the server's protocol connect (52 -> 0x2200) and connects its own side (0x2100 until 51),
 * answers the server's commands (4 config, 3 status, 49 module info or NAK, 12 version, 10 date-time,
 * 14 EEPROM, 9 site, any other an ACK), and sends a heartbeat (0x100) every 5 s. A line typed on its
 * standard input sends a message stamped with the current time:
 *   status | noflash | flash | warning | df | modinfo <module>
 * Every frame sent and received is logged on standard output. The server needs libmodemlines.so
 * (LD_PRELOAD) to open the pseudo-terminal.
 */
#define _XOPEN_SOURCE 700
#define _DEFAULT_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/time.h>
#include <termios.h>
#include <time.h>
#include <unistd.h>

/* Addresses and control bits: the detector (BS) is module 0, the server (UICS) module 1 */
#define ADDRESS_TO_SERVER ((1 << 5) | (0 << 1))
#define SERVER_BITS 0x40    /* commands of the server, and the detector's replies to them */
#define DETECTOR_BITS 0x00  /* commands of the detector, and the server's replies to them */

static const char *linkPath;
static int master = -1;
static int connected = 0;       /* the server accepted our connect (51) */
static time_t lastReply;        /* when the server last answered one of our commands */
static int seqNo = 0;
static int dataId = 0;
static int opMode = 0;
static unsigned flashes = 0, noFlashes = 0, warnings = 0, statuses = 0, dfMessages = 0;
static time_t started;

/* The detector's configuration, in the order the 0x600 reply carries it */
static struct {
    uint8_t flags; uint16_t ohRange, vRange, dRange;
    uint8_t pSnrSens, sSnrSens, chargedRainSens, elecFieldSens, dfSens, vicinFlashPerWarning, distFlashPerWarning;
    uint16_t warningDelayPeriod; uint8_t relayMode;
    uint16_t mode1WarningActiveOn, mode1WarningActiveOff, mode1WarningPersPeriod,
             mode1AlertActiveOn, mode1AlertActiveOff, mode1AlertPersPeriod,
             mode2WarningPersPeriod, mode2AlertPersPeriod, cancellationOpLimit,
             relayInactiveStartMins, relayInactiveStopMins, selfTestRelayOnTime, selfTestRelayOffTime;
    uint8_t sensorId; float siteCorrection;
} config = { 3, 1000, 2000, 4000, 6, 6, 4, 4, 7, 2, 3, 600, 2, 25, 15, 600, 35, 25, 600, 600, 600, 10,
             1350, 375, 120, 240, 7, 1.25f };

static const char *serialNumber = "BTD200-00042";
static const char *partNumber = "BTD-200-STANDIN";
static const uint8_t firmware[4] = { 2, 1, 0, 5 };
static const int modulesPresent[] = { 0, 6 };   /* BS and FPGA; the others answer NAK */
static const uint8_t siteValues[] = { 12, 40, 33, 7 };

static uint16_t crc(const uint8_t *data, int count)
{
    uint16_t fcs = 0xffff;
    for (int i = 0; i < count; i++) {
        uint16_t x = (uint16_t)(((fcs >> 8) ^ data[i]) << 8);
        for (int b = 0; b < 8; b++) x = (x & 0x8000) ? (uint16_t)((x << 1) ^ 0x1021) : (uint16_t)(x << 1);
        fcs = (uint16_t)(x ^ (fcs << 8));
    }
    return fcs;
}

static void logFrame(const char *dir, const uint8_t *f, int len)
{
    printf("%s %04X ctl %02X len %d:", dir, f[5] | (f[6] << 8), f[7], len);
    for (int i = 0; i < len; i++) printf("%c%02X", i ? '-' : ' ', f[i]);
    printf("\n");
}

static void sendFrame(int commandId, int control, const uint8_t *params, int n)
{
    uint8_t f[1024];
    int len = n + 10;
    f[0] = f[1] = 0xff;
    f[2] = (uint8_t)len; f[3] = (uint8_t)(len >> 8);
    f[4] = ADDRESS_TO_SERVER;
    f[5] = (uint8_t)commandId; f[6] = (uint8_t)(commandId >> 8);
    f[7] = (uint8_t)control;
    memcpy(f + 8, params, n);
    uint16_t c = crc(f, n + 8);
    f[n + 8] = (uint8_t)c; f[n + 9] = (uint8_t)(c >> 8);
    logFrame("TX", f, len);
    if (write(master, f, len) != len) printf("TX dropped (%s)\n", strerror(errno));
}

/* A command of the detector's own, with the next sequence number */
static void sendCommand(int commandId, const uint8_t *params, int n)
{
    sendFrame(commandId, DETECTOR_BITS | seqNo, params, n);
    seqNo = (seqNo + 1) % 64;
}

static void put16(uint8_t *p, int v) { p[0] = (uint8_t)v; p[1] = (uint8_t)(v >> 8); }

/* sec, min, hour, day, month, year-2000 [, ms lo, hi] of now */
static void putTime(uint8_t *p, int withMs)
{
    struct timeval tv;
    gettimeofday(&tv, NULL);
    struct tm t;
    localtime_r(&tv.tv_sec, &t);
    p[0] = (uint8_t)t.tm_sec; p[1] = (uint8_t)t.tm_min; p[2] = (uint8_t)t.tm_hour;
    p[3] = (uint8_t)t.tm_mday; p[4] = (uint8_t)(t.tm_mon + 1); p[5] = (uint8_t)(t.tm_year - 100);
    if (withMs) put16(p + 6, (int)(tv.tv_usec / 1000));
}

static void putText(uint8_t *p, int size, const char *text)
{
    memset(p, 0, size);
    memcpy(p, text, strlen(text) < (size_t)size ? strlen(text) : (size_t)size);
}

static int status(uint8_t *p)
{
    memset(p, 0, 41);
    p[0] = (uint8_t)dataId++;
    putTime(p + 1, 0);
    p[9] = config.sensorId;
    p[11] = 10;                                 /* status interval */
    put16(p + 12, (int)flashes);
    put16(p + 14, (int)noFlashes);
    put16(p + 16, (int)((time(NULL) - started) / 60));
    for (int i = 0; i < 9; i++) put16(p + 22 + 2 * i, (int)(flashes * (i + 1)) - (int)noFlashes);
    p[40] = (uint8_t)++statuses;
    return 41;
}

static int noFlash(uint8_t *p)
{
    memset(p, 0, 25);
    p[0] = (uint8_t)dataId++;
    putTime(p + 1, 0);
    p[9] = config.sensorId;
    p[11] = (uint8_t)(1 + noFlashes % 4);
    put16(p + 14, (int)++noFlashes);
    p[24] = (uint8_t)(noFlashes & 1);
    return 25;
}

static int flash(uint8_t *p)
{
    memset(p, 0, 77);
    flashes++;
    p[0] = (uint8_t)dataId++;
    putTime(p + 1, 0);
    p[9] = (uint8_t)(1 + flashes % 4);          /* centroid antenna */
    p[11] = (uint8_t)(1 + (flashes + 1) % 4);   /* key antenna */
    p[12] = (uint8_t)(1 + (flashes + 2) % 4);   /* last responder */
    p[13] = 0x0f;                               /* sensors used */
    put16(p + 14, (int)flashes);
    for (int h = 0; h < 4; h++) putTime(p + 24 + 12 * h, 1);   /* H1, H2, H3 and flash times */
    for (int h = 0; h < 3; h++) { put16(p + 32 + 12 * h, (int)(100 * flashes + h)); put16(p + 34 + 12 * h, (int)(50 * flashes + h)); }
    put16(p + 68, (int)(flashes * 3));
    put16(p + 70, (int)(flashes * 5));
    p[72] = (uint8_t)(flashes & 1);
    return 77;
}

static int warning(uint8_t *p)
{
    p[0] = (uint8_t)dataId++;
    p[1] = (uint8_t)(warnings % 6);             /* CORONA ... OVERHEAD FLASH */
    p[2] = (uint8_t)(warnings % 8);           /* direction octant */
    p[3] = (uint8_t)(5 + warnings);
    put16(p + 4, (int)(config.warningDelayPeriod - warnings));
    warnings++;
    return 6;
}

static int configuration(uint8_t *p)
{
    uint16_t regs[13] = { config.mode1WarningActiveOn, config.mode1WarningActiveOff, config.mode1WarningPersPeriod,
                          config.mode1AlertActiveOn, config.mode1AlertActiveOff, config.mode1AlertPersPeriod,
                          config.mode2WarningPersPeriod, config.mode2AlertPersPeriod, config.cancellationOpLimit,
                          config.relayInactiveStartMins, config.relayInactiveStopMins,
                          config.selfTestRelayOnTime, config.selfTestRelayOffTime };
    p[0] = config.sensorId;
    p[1] = config.flags;
    put16(p + 2, config.ohRange); put16(p + 4, config.vRange); put16(p + 6, config.dRange);
    p[8] = config.pSnrSens; p[9] = config.sSnrSens; p[10] = config.chargedRainSens; p[11] = config.elecFieldSens;
    p[12] = config.dfSens; p[13] = config.vicinFlashPerWarning; p[14] = config.distFlashPerWarning;
    put16(p + 15, config.warningDelayPeriod);
    p[17] = config.relayMode;
    for (int i = 0; i < 13; i++) put16(p + 18 + 2 * i, regs[i]);
    memcpy(p + 44, &config.siteCorrection, 4);
    return 48;
}

static void ack(int commandId, int seq, int type, int detail)
{
    uint8_t p[12] = { 0 };
    put16(p, commandId);
    p[2] = (uint8_t)type;
    p[3] = (uint8_t)detail;
    p[6] = (uint8_t)opMode;
    sendFrame(0x700, SERVER_BITS | seq, p, sizeof p);
}

static void moduleInfo(int module, int seq)
{
    uint8_t p[69];
    int present = 0;
    for (size_t i = 0; i < sizeof modulesPresent / sizeof modulesPresent[0]; i++) present |= modulesPresent[i] == module;
    if (!present) { ack(49, seq, 0x15, module); return; }
    char built[16], serial[24];
    struct tm t;
    strptime(__DATE__ " " __TIME__, "%b %d %Y %H:%M:%S", &t);
    p[0] = (uint8_t)module;
    memcpy(p + 1, firmware, 4);
    strftime(built, sizeof built, "%Y-%m-%d", &t); putText(p + 5, 12, built);
    strftime(built, sizeof built, "%H:%M:%S", &t); putText(p + 17, 12, built);
    snprintf(serial, sizeof serial, "%s-%d", serialNumber, module);
    putText(p + 29, 20, serial);
    putText(p + 49, 20, partNumber);
    sendFrame(0x1E00, SERVER_BITS | seq, p, sizeof p);
}

/* EEPROM values: id -> type (1 byte, 2 ushort, 3 short, 4 uint, 5 int, 6 float) and value */
static void eeprom(int id, int seq)
{
    uint8_t p[6] = { (uint8_t)id, 0 };
    int32_t i32;
    switch (id) {
    case 0: p[1] = 1; p[2] = config.sensorId; break;
    case 1: p[1] = 2; put16(p + 2, config.ohRange); break;
    case 2: p[1] = 3; put16(p + 2, -(int)config.cancellationOpLimit); break;
    case 3: p[1] = 4; i32 = (int32_t)(time(NULL) - started); memcpy(p + 2, &i32, 4); break;
    case 4: p[1] = 5; i32 = -(int32_t)(flashes + 1000 * noFlashes); memcpy(p + 2, &i32, 4); break;
    case 5: p[1] = 6; memcpy(p + 2, &config.siteCorrection, 4); break;
    default: ack(14, seq, 0x15, 4); return;
    }
    sendFrame(0xB00, SERVER_BITS | seq, p, sizeof p);
}

static void serverCommand(int id, int seq, const uint8_t *params, int n)
{
    uint8_t p[128] = { 0 };
    switch (id) {
    case 52: sendFrame(0x2200, SERVER_BITS | seq, p, 0); break;
    case 4: sendFrame(0x600, SERVER_BITS | seq, p, configuration(p)); break;
    case 3: sendFrame(0x1F00, SERVER_BITS | seq, p, status(p)); break;
    case 49: moduleInfo(n > 0 ? params[0] : 0, seq); break;
    case 12:
        memcpy(p, firmware, 4);
        memcpy(p + 4, __DATE__ " " __TIME__, 20);
        sendFrame(0xA00, SERVER_BITS | seq, p, 24);
        break;
    case 10: putTime(p, 1); sendFrame(0x900, SERVER_BITS | seq, p, 8); break;
    case 14: eeprom(n > 0 ? params[0] : 0, seq); break;
    case 9: {
        int site = n > 0 ? params[0] % (int)sizeof siteValues : 0;
        put16(p, site);
        put16(p + 2, (int)(siteValues[site] * config.siteCorrection));
        sendFrame(0x800, SERVER_BITS | seq, p, 4);
        break;
    }
    default:
        if (id == 6) opMode = 2;        /* stop sampling: maintenance */
        if (id == 7) opMode = 0;        /* start sampling */
        ack(id, seq, 0x06, 1);
    }
}

static void frameReceived(const uint8_t *f, int len)
{
    int id = f[5] | (f[6] << 8), dest = (f[4] >> 5) & 7;
    logFrame("RX", f, len);
    if (dest != 0 && dest != 7) return;
    if ((f[7] & 0xc0) == SERVER_BITS) {
        serverCommand(id, f[7] & 0x3f, f + 8, len - 10);
    } else {
        lastReply = time(NULL);
        if (id == 51 && !connected) { connected = 1; printf("Connected to the server\n"); }
    }
}

static void typed(char *line)
{
    uint8_t p[128];
    int module;
    line[strcspn(line, "\r\n")] = 0;
    if (strcmp(line, "status") == 0) sendCommand(0x200, p, status(p));
    else if (strcmp(line, "noflash") == 0) sendCommand(0x300, p, noFlash(p));
    else if (strcmp(line, "flash") == 0) sendCommand(0x400, p, flash(p));
    else if (strcmp(line, "warning") == 0) sendCommand(0x500, p, warning(p));
    else if (strcmp(line, "df") == 0) {
        int n = snprintf((char *)p, sizeof p, "DF OFFSET,%u,%d", ++dfMessages, (int)((time(NULL) - started) % 360));
        sendCommand(0x1600, p, n);
    }
    else if (sscanf(line, "modinfo %d", &module) == 1) { p[0] = (uint8_t)module; sendCommand(0x1D00, p, 1); }
    else if (line[0]) printf("Unknown: %s (status, noflash, flash, warning, df, modinfo <module>)\n", line);
}

static void stop(int sig)
{
    unlink(linkPath);
    _exit(sig == SIGTERM || sig == SIGINT ? 0 : 1);
}

int main(int argc, char **argv)
{
    if (argc != 2) { fprintf(stderr, "usage: %s /dev/ttyUSB<N>\n", argv[0]); return 2; }
    linkPath = argv[1];
    setvbuf(stdout, NULL, _IOLBF, 0);
    started = time(NULL);

    master = posix_openpt(O_RDWR | O_NOCTTY);
    if (master < 0 || grantpt(master) || unlockpt(master)) { perror("pseudo-terminal"); return 1; }
    const char *slaveName = ptsname(master);
    int slave = open(slaveName, O_RDWR | O_NOCTTY);   /* kept open so the line stays up between server opens */
    struct termios tio;
    tcgetattr(slave, &tio);
    cfmakeraw(&tio);
    cfsetspeed(&tio, B57600);
    tcsetattr(slave, TCSANOW, &tio);
    fcntl(master, F_SETFL, O_NONBLOCK);
    unlink(linkPath);
    if (symlink(slaveName, linkPath)) { perror(linkPath); return 1; }
    signal(SIGTERM, stop);
    signal(SIGINT, stop);
    signal(SIGHUP, stop);
    printf("BTD-200 stand-in on %s (%s)\n", linkPath, slaveName);

    uint8_t buf[4096];
    char typedText[256];
    int have = 0, stdinOpen = 1, typedHave = 0;
    time_t lastConnect = 0, lastHeartbeat = time(NULL);
    for (;;) {
        time_t now = time(NULL);
        if (!connected && now - lastConnect >= 3) { sendCommand(0x2100, buf, 0); lastConnect = now; }
        if (connected && now - lastHeartbeat >= 5) { sendCommand(0x100, buf, 0); lastHeartbeat = now; }
        if (connected && now - lastReply > 20) { printf("No replies from the server: connecting again\n"); connected = 0; }

        struct pollfd fds[2] = { { master, POLLIN, 0 }, { stdinOpen ? 0 : -1, POLLIN, 0 } };
        if (poll(fds, 2, 100) <= 0) continue;
        if (fds[1].revents) {
            int n = (int)read(0, typedText + typedHave, sizeof typedText - 1 - typedHave);
            if (n <= 0) stdinOpen = 0; else typedHave += n;
            typedText[typedHave] = 0;
            char *end;
            while ((end = strchr(typedText, '\n')) != NULL) {
                *end = 0;
                typed(typedText);
                memmove(typedText, end + 1, typedHave -= (int)(end + 1 - typedText));
                typedText[typedHave] = 0;
            }
            if (typedHave == (int)sizeof typedText - 1) typedHave = 0;
        }
        if (fds[0].revents & POLLIN) {
            int n = (int)read(master, buf + have, sizeof buf - have);
            if (n > 0) have += n;
        }
        /* frames: FF FF, length (lo, hi), ..., CRC (lo, hi) over the bytes before it */
        while (have >= 2) {
            if (buf[0] != 0xff || buf[1] != 0xff) { memmove(buf, buf + 1, --have); continue; }
            if (have < 4) break;
            int len = buf[2] | (buf[3] << 8);
            if (len < 10 || len > (int)sizeof buf) { memmove(buf, buf + 1, --have); continue; }
            if (have < len) break;
            if (crc(buf, len - 2) == (buf[len - 2] | (buf[len - 1] << 8))) {
                frameReceived(buf, len);
                memmove(buf, buf + len, have -= len);
            } else {
                printf("RX bad CRC\n");
                memmove(buf, buf + 1, --have);
            }
        }
    }
}
