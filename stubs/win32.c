/*
 * Stand-in for Windows (user32, imm32, kernel32, shell32), so that Talrinor runs under Mono on
 * Linux. It is not Windows: it keeps a small model of the keyboard, the low-level hooks, a list of
 * top-level windows with their IME state, and INI files, and exports only the calls that
 * src/Native.cs declares. The mouse and window placement go to the real X display (Xvfb).
 *
 * Built as stubs/lib/libuser32.so; libimm32.so, libkernel32.so and libshell32.so are symlinks to
 * it, so the four share one state. It is driven by text commands (see README.md): StubRun() for
 * tests, or lines appended to the file named by WIN32STUB_INPUT while the program runs. What the
 * focused window receives is written as text, to StubRun's buffer or to WIN32STUB_OUTPUT (else
 * stderr).
 */
#include <ctype.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include <X11/Xlib.h>
#include <X11/extensions/XTest.h>

typedef uint16_t WCHAR;
typedef intptr_t (*HOOKPROC)(int code, uintptr_t wparam, intptr_t lparam);
typedef int (*WNDENUMPROC)(uintptr_t hwnd, intptr_t lparam);

typedef struct { int32_t x, y; } POINT;
typedef struct { uint32_t vkCode, scanCode, flags, time; uint64_t extra; } KBDLLHOOKSTRUCT;
typedef struct { POINT pt; uint32_t mouseData, flags, time; uint64_t extra; } MSLLHOOKSTRUCT;
typedef struct { uint16_t vk, scan; uint32_t flags, time; uint64_t extra; } KEYBDINPUT;
typedef struct { int32_t dx, dy; uint32_t data, flags, time; uint64_t extra; } MOUSEINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;

enum { WH_KEYBOARD_LL = 13, WH_MOUSE_LL = 14, VK_PACKET = 0xE7, LLKHF_INJECTED = 0x10, LLKHF_UP = 0x80 };

/* ------------------------------------------------------------------ state */

static struct { int type; HOOKPROC proc; } hooks[64];
static int nhooks, hooksAllowed = 1;
static pthread_t hookThread;
static int hookThreadSet;

static unsigned char down[256];
static int capsOn;

typedef struct { char exe[64]; char title[256]; uint32_t hkl; intptr_t open, conv; } WINDOW;
static WINDOW wins[64];
static int nwins, fg;
static int fullscreen;

#define HWND_OF(i) ((uintptr_t)0x51000 + (uintptr_t)(i) * 16)

static WINDOW *win(uintptr_t h)
{
    if (h < HWND_OF(0) || (h - HWND_OF(0)) % 16 != 0 || (int)((h - HWND_OF(0)) / 16) >= nwins) return NULL;
    return &wins[(h - HWND_OF(0)) / 16];
}

static void openWindow(const char *exe, const char *title)
{
    if (nwins == 64) return;
    WINDOW *w = &wins[nwins];
    snprintf(w->exe, sizeof w->exe, "%s", exe);
    snprintf(w->title, sizeof w->title, "%s", title);
    w->hkl = 0x04110411;
    w->open = 1;
    w->conv = 0x19;
    fg = nwins++;
}

__attribute__((constructor)) static void init(void) { openWindow("notepad.exe", "無題 - メモ帳"); }

static uint32_t tick(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (uint32_t)(ts.tv_sec * 1000 + ts.tv_nsec / 1000000);
}

/* ------------------------------------------------------------------ text */

static char *sink;          /* StubRun の受け取り中だけ使う */
static size_t sinkLen, sinkCap;

static void emit(const char *s)
{
    size_t n = strlen(s);
    if (sink) {
        if (sinkLen + n + 1 > sinkCap) return;
        memcpy(sink + sinkLen, s, n + 1);
        sinkLen += n;
        return;
    }
    const char *path = getenv("WIN32STUB_OUTPUT");
    FILE *f = path ? fopen(path, "a") : NULL;
    fputs(s, f ? f : stderr);
    if (f) fclose(f); else fflush(stderr);
}

static int toUtf8(const WCHAR *w, int n, char *out, int max)
{
    int len = 0;
    for (int i = 0; i < n && w[i]; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (len + 5 > max) break;
        if (c < 0x80) out[len++] = (char)c;
        else if (c < 0x800) { out[len++] = (char)(0xC0 | c >> 6); out[len++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) {
            out[len++] = (char)(0xE0 | c >> 12); out[len++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[len++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[len++] = (char)(0xF0 | c >> 18); out[len++] = (char)(0x80 | (c >> 12 & 0x3F));
            out[len++] = (char)(0x80 | (c >> 6 & 0x3F)); out[len++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[len] = 0;
    return len;
}

/* UTF-8 を UTF-16 にして out (max 単位、NUL 込み) に入れ、単位数を返す。out が NULL なら数えるだけ。 */
static int toUtf16(const char *s, WCHAR *out, int max)
{
    int len = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 0x3F);
        int units = c >= 0x10000 ? 2 : 1;
        if (out && len + units >= max) break;
        if (out && units == 2) {
            out[len] = (WCHAR)(0xD800 + ((c - 0x10000) >> 10));
            out[len + 1] = (WCHAR)(0xDC00 + ((c - 0x10000) & 0x3FF));
        } else if (out) out[len] = (WCHAR)c;
        len += units;
    }
    if (out && max > 0) out[len] = 0;
    return len;
}

/* ------------------------------------------------------------------ US keyboard layout */

/* Virtual key of each set-1 scan code from 0x01 on. */
static const unsigned char vkOfScan[] =
    "\x1B" "1234567890" "\xBD\xBB\x08\x09" "QWERTYUIOP" "\xDB\xDD\x0D\xA2" "ASDFGHJKL" "\xBA\xDE\xC0\xA0\xDC"
    "ZXCVBNM" "\xBC\xBE\xBF\xA1" "\x6A\xA4\x20\x14";
/* Extended keys: arrows, right-hand modifiers and the Windows keys. */
static const unsigned char extScan[][2] = {
    {0x26, 0x48}, {0x25, 0x4B}, {0x27, 0x4D}, {0x28, 0x50}, {0xA3, 0x1D}, {0xA5, 0x38}, {0x5B, 0x5B}, {0x5C, 0x5C}
};
static const unsigned char oemVk[] = {0xBA, 0xBB, 0xBC, 0xBD, 0xBE, 0xBF, 0xC0, 0xDB, 0xDC, 0xDD, 0xDE};
static const char oemChar[] = ";=,-./`[\\]'", oemShift[] = ":+<_>?~{|}\"", digitShift[] = ")!@#$%^&*(";

static const struct { const char *name; int vk; } keyNames[] = {
    {"BS", 0x08}, {"Tab", 0x09}, {"Enter", 0x0D}, {"Esc", 0x1B}, {"Left", 0x25}, {"Up", 0x26},
    {"Right", 0x27}, {"Down", 0x28}, {"Caps", 0x14},
    /* 以下は打っても文字にならない */
    {"Space", 0x20}, {"Eisu", 0xF0}, {"LShift", 0xA0}, {"RShift", 0xA1}, {"Ctrl", 0xA2}, {"Alt", 0xA4},
    {"LWin", 0x5B},
};
#define TEXT_NAMES 9

/* The left-hand key for Shift, Ctrl and Alt, which the key state keeps per side. */
static int side(int vk) { return vk == 0x10 ? 0xA0 : vk == 0x11 ? 0xA2 : vk == 0x12 ? 0xA4 : vk; }

static int charOf(int vk, int shift)
{
    if (vk >= 'A' && vk <= 'Z') return shift ? vk : vk + 32;
    if (vk >= '0' && vk <= '9') return shift ? digitShift[vk - '0'] : vk;
    if (vk == 0x20) return ' ';
    for (size_t i = 0; i < sizeof oemVk; i++)
        if (oemVk[i] == vk) return shift ? oemShift[i] : oemChar[i];
    return 0;
}

int16_t VkKeyScanExW(WCHAR ch, uintptr_t hkl)
{
    for (int shift = 0; shift < 2; shift++)
        for (int vk = 1; vk < 256; vk++)
            if (charOf(vk, shift) == ch) return (int16_t)(vk | shift << 8);
    return ch == '\t' || ch == '\b' || ch == 0x1B ? ch : ch == '\r' || ch == '\n' ? 0x0D : -1;
}

uint32_t MapVirtualKeyExW(uint32_t code, uint32_t type, uintptr_t hkl)
{
    if (type > 1) return 0;
    for (size_t i = 0; i < sizeof extScan / sizeof extScan[0]; i++)
        if (type == 0 ? extScan[i][0] == code : extScan[i][1] == code && code > 0x3A) return extScan[i][1 - type];
    if (type == 1) return code >= 1 && code < sizeof vkOfScan ? vkOfScan[code - 1] : 0;
    for (size_t i = 0; i + 1 < sizeof vkOfScan; i++)
        if (vkOfScan[i] == side((int)code)) return (uint32_t)i + 1;
    return 0;
}

static int vkOfName(const char *s)
{
    for (size_t i = 0; i < sizeof keyNames / sizeof keyNames[0]; i++)
        if (!strcmp(s, keyNames[i].name)) return keyNames[i].vk;
    if (!strncmp(s, "0x", 2)) return (int)strtol(s, NULL, 16);
    return s[0] && !s[1] ? VkKeyScanExW((unsigned char)s[0], 0) & 0xFF : 0;
}

/* ------------------------------------------------------------------ keyboard */

static int isDown(int vk)
{
    if (vk == 0x10 || vk == 0x11 || vk == 0x12) return down[side(vk)] || down[side(vk) + 1];
    return down[vk & 0xFF];
}

int16_t GetAsyncKeyState(int vk) { return isDown(vk) ? (int16_t)0x8000 : 0; }

int16_t GetKeyState(int vk) { return (int16_t)(GetAsyncKeyState(vk) | (vk == 0x14 && capsOn)); }

uintptr_t GetKeyboardLayout(uint32_t thread)
{
    return thread >= 0x700 && thread < 0x700u + nwins ? wins[thread - 0x700].hkl : 0x04110411;
}

static intptr_t callHooks(int type, int from, int code, uintptr_t wp, void *lp)
{
    for (int i = from; i >= 0; i--)
        if (hooks[i].proc && hooks[i].type == type) return hooks[i].proc(code, wp, (intptr_t)lp);
    return 0;
}

uintptr_t SetWindowsHookExW(int type, HOOKPROC proc, uintptr_t module, uint32_t thread)
{
    if (!hooksAllowed || nhooks == 64 || (type != WH_KEYBOARD_LL && type != WH_MOUSE_LL)) return 0;
    if (type == WH_KEYBOARD_LL) { hookThread = pthread_self(); hookThreadSet = 1; }
    hooks[nhooks].type = type;
    hooks[nhooks].proc = proc;
    return (uintptr_t)++nhooks;
}

int UnhookWindowsHookEx(uintptr_t h)
{
    if (h < 1 || h > (uintptr_t)nhooks || !hooks[h - 1].proc) return 0;
    hooks[h - 1].proc = NULL;
    return 1;
}

intptr_t CallNextHookEx(uintptr_t h, int code, uintptr_t wp, intptr_t lp)
{
    if (h < 1 || h > (uintptr_t)nhooks) return 0;
    return callHooks(hooks[h - 1].type, (int)h - 2, code, wp, (void *)lp);
}

uintptr_t GetModuleHandleW(const WCHAR *name) { return 0x400000; }

/* A key down that reaches the focused window: its character, its name, or what the IME makes of it. */
static void deliver(int vk, int sc)
{
    WINDOW *w = &wins[fg];
    int ctrl = isDown(0x11), alt = isDown(0x12), s = side(vk);
    if ((s >= 0xA0 && s <= 0xA5) || vk == 0x5B || vk == 0x5C || vk == 0xF0) return;
    if (vk == 0x14 && ctrl) { w->open = 1; w->conv = 0x19; return; }   /* Ctrl+CapsLock: ひらがなで開く */
    if (sc == 0x29 && alt) { w->open = !w->open; return; }            /* Alt+半角/全角 */
    if (vk == 0x14) capsOn = !capsOn;
    int c = charOf(vk, isDown(0x10));
    if (isalpha(c) && capsOn) c ^= 0x20;
    const char *name = NULL;
    for (int i = 0; i < TEXT_NAMES; i++)
        if (keyNames[i].vk == vk) name = keyNames[i].name;
    char ch[2] = {(char)c, 0}, buf[32];
    if (!c && !name) return;
    if (ctrl || alt) snprintf(buf, sizeof buf, "{%s+%s}", ctrl ? "Ctrl" : "Alt", c ? ch : name);
    else snprintf(buf, sizeof buf, c ? "%s" : "{%s}", c ? ch : name);
    emit(buf);
}

/* One key event through the keyboard hooks; unless a hook eats it, it updates the key state and
   reaches the focused window. */
static void keyEvent(int vk, int sc, int up, uint32_t flags, uint64_t extra)
{
    KBDLLHOOKSTRUCT k = {(uint32_t)vk, (uint32_t)sc, flags | (up ? LLKHF_UP : 0), tick(), extra};
    int sys = (isDown(0x12) || side(vk) == 0xA4) && !isDown(0x11);
    if (callHooks(WH_KEYBOARD_LL, nhooks - 1, 0, (sys ? 0x104 : 0x100) + (up ? 1 : 0), &k)) return;
    if (vk == VK_PACKET) {
        static WCHAR high;
        WCHAR pair[2] = {high, (WCHAR)sc};
        char buf[8];
        if (up) return;
        if (sc >= 0xD800 && sc < 0xDC00) { high = (WCHAR)sc; return; }
        toUtf8(high ? pair : pair + 1, high ? 2 : 1, buf, sizeof buf);
        high = 0;
        emit(buf);
        return;
    }
    if (!up) deliver(vk, sc);
    down[side(vk) & 0xFF] = (unsigned char)!up;
}

static void physicalKey(int vk, int up)
{
    int sc = (int)MapVirtualKeyExW((uint32_t)vk, 0, 0);
    keyEvent(vk, sc, up, sc > 0x3A || vk == 0xA3 || vk == 0xA5, 0);
}

uint32_t SendInput(uint32_t n, INPUT *in, int size)
{
    if (size != (int)sizeof(INPUT)) return 0;
    for (uint32_t i = 0; i < n; i++) {
        KEYBDINPUT *k = &in[i].u.ki;
        if (in[i].type != 1) continue;
        int vk = k->flags & 4 ? VK_PACKET : k->vk;
        int sc = k->scan || vk == VK_PACKET ? k->scan : (int)MapVirtualKeyExW(k->vk, 0, 0);
        keyEvent(vk, sc, k->flags & 2, LLKHF_INJECTED | (k->flags & 1), k->extra);
    }
    return n;
}

int MessageBeep(uint32_t type) { emit("{Beep}"); return 1; }

/* ------------------------------------------------------------------ X display */

static Display *display;
static XErrorHandler otherHandler;

static int onXError(Display *d, XErrorEvent *e) { return d == display || !otherHandler ? 0 : otherHandler(d, e); }

static Display *dpy(void)
{
    if (!display && (display = XOpenDisplay(NULL))) otherHandler = XSetErrorHandler(onXError);
    return display;
}

static void mouseEvent(uintptr_t msg, int button, int press)
{
    Window r, c;
    int x = 0, y = 0, wx, wy;
    unsigned mask;
    if (!dpy()) return;
    XQueryPointer(display, DefaultRootWindow(display), &r, &c, &x, &y, &wx, &wy, &mask);
    MSLLHOOKSTRUCT m = {{x, y}, 0, 0, tick(), 0};
    if (callHooks(WH_MOUSE_LL, nhooks - 1, 0, msg, &m)) return;
    if (button) XTestFakeButtonEvent(display, 1, press, CurrentTime);
    XSync(display, False);
}

/* Moves the top-level X window that holds the given one (a Mono control's Handle is its X window). */
int SetWindowPos(uintptr_t h, uintptr_t after, int x, int y, int cx, int cy, uint32_t flags)
{
    Window w = h, root, parent, *kids;
    unsigned n;
    if (!dpy()) return 0;
    while (XQueryTree(display, w, &root, &parent, &kids, &n)) {
        if (kids) XFree(kids);
        if (parent == root) break;
        w = parent;
    }
    XMoveWindow(display, w, x, y);
    XSync(display, False);
    return 1;
}

uintptr_t WindowFromPoint(POINT pt)
{
    Window root, w, child;
    int x, y;
    if (!dpy()) return 0;
    root = w = DefaultRootWindow(display);
    while (XTranslateCoordinates(display, root, w, pt.x, pt.y, &x, &y, &child) && child) w = child;
    return w == root ? 0 : w;
}

/* ------------------------------------------------------------------ commands */

static int running;

static void runLine(char *line)
{
    const char *sep = " \t\r\n";
    char *cmd = strtok(line, sep), *a, *b;
    if (!cmd) return;
    if (!strcmp(cmd, "key")) {
        while ((a = strtok(NULL, sep))) { physicalKey(vkOfName(a), 0); physicalKey(vkOfName(a), 1); }
    } else if (!strcmp(cmd, "down") || !strcmp(cmd, "up")) {
        if ((a = strtok(NULL, sep))) physicalKey(vkOfName(a), cmd[0] == 'u');
    } else if (!strcmp(cmd, "inject")) {
        a = strtok(NULL, sep);
        b = strtok(NULL, sep);
        if (!a) return;
        int vk = vkOfName(a), sc = (int)MapVirtualKeyExW((uint32_t)vk, 0, 0);
        uint64_t extra = b ? strtoull(b, NULL, 0) : 0;
        keyEvent(vk, sc, 0, LLKHF_INJECTED, extra);
        keyEvent(vk, sc, 1, LLKHF_INJECTED, extra);
    } else if (!strcmp(cmd, "mouse")) {
        a = strtok(NULL, sep);
        b = strtok(NULL, sep);
        if (a && b && dpy()) XTestFakeMotionEvent(display, -1, atoi(a), atoi(b), CurrentTime);
        mouseEvent(0x200, 0, 0);
    } else if (!strcmp(cmd, "press") || !strcmp(cmd, "click")) {
        mouseEvent(0x201, 1, 1);
        if (cmd[0] == 'c') mouseEvent(0x202, 1, 0);
    } else if (!strcmp(cmd, "release")) {
        mouseEvent(0x202, 1, 0);
    } else if (!strcmp(cmd, "window")) {
        a = strtok(NULL, sep);
        b = strtok(NULL, "\r\n");
        if (a) openWindow(a, b ? b + strspn(b, " \t") : "");
    } else if (!strcmp(cmd, "focus")) {
        int n = (a = strtok(NULL, sep)) ? atoi(a) : 0;
        if (n >= 1 && n <= nwins) fg = n - 1;
    } else if (!strcmp(cmd, "layout")) {
        if ((a = strtok(NULL, sep))) wins[fg].hkl = (uint32_t)strtoul(a, NULL, 16) * 0x10001;
    } else if (!strcmp(cmd, "ime")) {
        a = strtok(NULL, sep);
        b = strtok(NULL, sep);
        if (a && b) { wins[fg].open = atoi(a); wins[fg].conv = strtol(b, NULL, 0); }
    } else if (!strcmp(cmd, "fullscreen")) {
        if ((a = strtok(NULL, sep))) fullscreen = atoi(a);
    } else if (!strcmp(cmd, "hooks")) {
        if ((a = strtok(NULL, sep))) hooksAllowed = atoi(a);
    } else {
        fprintf(stderr, "win32 stub: unknown command: %s\n", cmd);
    }
}

static void runLines(const char *commands)
{
    char *copy = strdup(commands), *save = NULL;
    running = 1;
    for (char *line = strtok_r(copy, "\n", &save); line; line = strtok_r(NULL, "\n", &save)) runLine(line);
    running = 0;
    free(copy);
}

/* For tests: runs the commands and gives what the focused window received meanwhile (UTF-8). */
int StubRun(const char *commands, char *received, int size)
{
    received[0] = 0;
    sink = received;
    sinkLen = 0;
    sinkCap = (size_t)size;
    runLines(commands);
    sink = NULL;
    return (int)sinkLen;
}

/* Runs the complete lines appended to WIN32STUB_INPUT since the last call; what the file held
   when the program started is not run. */
static long inputDone = -1;

static void pollInput(void)
{
    const char *path = getenv("WIN32STUB_INPUT");
    char line[1024];
    FILE *f;
    if (running || !path) return;
    f = fopen(path, "r");
    if (inputDone < 0) inputDone = f && !fseek(f, 0, SEEK_END) ? ftell(f) : 0;
    if (!f) return;
    fseek(f, inputDone, SEEK_SET);
    while (fgets(line, sizeof line, f) && strchr(line, '\n')) {
        inputDone += (long)strlen(line);
        runLines(line);
    }
    fclose(f);
}

/* ------------------------------------------------------------------ windows */

uintptr_t GetForegroundWindow(void)
{
    if (hookThreadSet && pthread_equal(pthread_self(), hookThread)) pollInput();
    return HWND_OF(fg);
}

int EnumWindows(WNDENUMPROC proc, intptr_t lp)
{
    for (int i = 0; i < nwins; i++)
        if (!proc(HWND_OF(i), lp)) break;
    return 1;
}

int IsWindowVisible(uintptr_t h) { return win(h) != NULL; }

int GetWindowTextLengthW(uintptr_t h) { return win(h) ? toUtf16(win(h)->title, NULL, 0) : 0; }

int GetWindowTextW(uintptr_t h, WCHAR *buf, int max)
{
    if (max > 0) buf[0] = 0;
    return win(h) && max > 0 ? toUtf16(win(h)->title, buf, max) : 0;
}

uint32_t GetWindowThreadProcessId(uintptr_t h, uint32_t *pid)
{
    WINDOW *w = win(h);
    if (pid) *pid = w ? 0x900 + (uint32_t)(w - wins) : 0;
    return w ? 0x700 + (uint32_t)(w - wins) : 0;
}

uintptr_t OpenProcess(uint32_t access, int inherit, uint32_t pid)
{
    return pid >= 0x900 && pid < 0x900u + nwins ? pid : 0;
}

int QueryFullProcessImageNameW(uintptr_t process, uint32_t flags, WCHAR *buf, uint32_t *size)
{
    char path[128];
    if (process < 0x900 || process >= 0x900u + nwins) return 0;
    snprintf(path, sizeof path, "C:\\Program Files\\Stub\\%s", wins[process - 0x900].exe);
    if (toUtf16(path, NULL, 0) >= (int)*size) return 0;
    *size = (uint32_t)toUtf16(path, buf, (int)*size);
    return 1;
}

int CloseHandle(uintptr_t h) { return 1; }

uintptr_t ImmGetDefaultIMEWnd(uintptr_t h) { return win(h) ? h + 8 : 0; }

intptr_t SendMessageTimeoutW(uintptr_t h, uint32_t msg, uintptr_t wp, intptr_t lp, uint32_t flags,
                             uint32_t timeout, intptr_t *result)
{
    WINDOW *w = win(h - 8);
    if (!w || msg != 0x0283 || (wp != 1 && wp != 5)) return 0;
    *result = wp == 5 ? w->open : w->conv;
    return 1;
}

int SHQueryUserNotificationState(int *state)
{
    *state = fullscreen ? 3 : 5;
    return 0;
}

/* ------------------------------------------------------------------ INI files (UTF-8) */

static char *trim(char *s, char *end)
{
    while (s < end && isspace((unsigned char)*s)) s++;
    while (end > s && isspace((unsigned char)end[-1])) end--;
    *end = 0;
    return s;
}

/* Walks the file line by line. For each line it says whether it is in the section and, for a
   key line, its key; the caller copies or replaces it. */
typedef struct { char *text, *line, *next; int inSection, header; char key[256]; } INI;

static int iniNext(INI *p, const char *section)
{
    if (!p->next || !*p->next) return 0;
    p->line = p->next;
    char *nl = strchr(p->line, '\n');
    p->next = nl ? nl + 1 : p->line + strlen(p->line);
    char buf[512];
    snprintf(buf, sizeof buf, "%.*s", (int)(p->next - p->line), p->line);
    char *s = trim(buf, buf + strlen(buf)), *eq = strchr(s, '=');
    p->header = s[0] == '[' && strchr(s, ']');
    p->key[0] = 0;
    if (p->header) { *strchr(s, ']') = 0; p->inSection = !strcasecmp(trim(s + 1, s + strlen(s)), section); }
    else if (eq) snprintf(p->key, sizeof p->key, "%s", trim(s, eq));
    return 1;
}

static char *readAll(const char *path)
{
    FILE *f = fopen(path, "rb");
    char *text = calloc(1, 1);
    size_t len = 0, n;
    char chunk[4096];
    while (f && (n = fread(chunk, 1, sizeof chunk, f)) > 0) {
        text = realloc(text, len + n + 1);
        memcpy(text + len, chunk, n);
        text[len += n] = 0;
    }
    if (f) fclose(f);
    return text;
}

uint32_t GetPrivateProfileStringW(const WCHAR *section, const WCHAR *key, const WCHAR *def, WCHAR *buf,
                                  uint32_t size, const WCHAR *file)
{
    char sec[256], k[256], path[1024], value[1024];
    toUtf8(section, 255, sec, sizeof sec);
    toUtf8(key, 255, k, sizeof k);
    toUtf8(file, 1023, path, sizeof path);
    if (def) toUtf8(def, 1023, value, sizeof value); else value[0] = 0;
    INI p = {readAll(path)};
    p.next = p.text;
    while (iniNext(&p, sec)) {
        if (p.inSection && !p.header && p.key[0] && !strcasecmp(p.key, k)) {
            char *eq = strchr(p.line, '=');
            snprintf(value, sizeof value, "%s", trim(eq + 1, p.next));
            break;
        }
    }
    free(p.text);
    return size ? (uint32_t)toUtf16(value, buf, (int)size) : 0;
}

int WritePrivateProfileStringW(const WCHAR *section, const WCHAR *key, const WCHAR *value, const WCHAR *file)
{
    char sec[256], k[256], path[1024], v[1024], entry[1400];
    toUtf8(section, 255, sec, sizeof sec);
    toUtf8(key, 255, k, sizeof k);
    toUtf8(value, 1023, v, sizeof v);
    toUtf8(file, 1023, path, sizeof path);
    snprintf(entry, sizeof entry, "%s=%s\n", k, v);
    INI p = {readAll(path)};
    p.next = p.text;
    FILE *out = fopen(path, "wb");
    int written = 0, was = 0;
    if (!out) { free(p.text); return 0; }
    while (iniNext(&p, sec)) {
        /* 節の終わりに足すか、同じキーの行を置き換える */
        if (p.header && was && !written) written = fputs(entry, out) >= 0;
        if (p.inSection && !p.header && !strcasecmp(p.key, k) && !written) written = fputs(entry, out) >= 0;
        else if (fwrite(p.line, 1, (size_t)(p.next - p.line), out) && p.next[-1] != '\n') fputc('\n', out);
        was = p.inSection;
    }
    if (!written) fprintf(out, "%s%s%s%s", was ? "" : "[", was ? "" : sec, was ? "" : "]\n", entry);
    fclose(out);
    free(p.text);
    return 1;
}
