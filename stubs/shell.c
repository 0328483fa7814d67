/*
 * Stand-in for Explorer, the Windows shell, on the stand-in desktop of user32.c: Progman over all
 * monitors at the bottom of the stack, holding SHELLDLL_DefView, which holds SysListView32 with
 * one desktop icon as a child window. It answers message 0x052C sent to Progman as Explorer does
 * on Windows 10: SHELLDLL_DefView moves into a new top-level WorkerW, and an empty WorkerW (the
 * wallpaper layer) is put between that one and Progman. A second 0x052C changes nothing.
 */
#include "user32.c"

int main(void) {
    XEvent event;
    Window icons = 0;
    if (!begin()) return 1;
    RECT all = monitors[0];
    for (int index = 1; index < monitor_count; index++) {
        RECT *m = &monitors[index];
        if (m->left < all.left) all.left = m->left;
        if (m->top < all.top) all.top = m->top;
        if (m->right > all.right) all.right = m->right;
        if (m->bottom > all.bottom) all.bottom = m->bottom;
    }
    int width = all.right - all.left, height = all.bottom - all.top;
    Window progman = create_window(0, "Progman", 0x90000000u, all.left, all.top, width, height, 0);
    Window view = create_window(0, "SHELLDLL_DefView", 0x50000000u, 0, 0, width, height, progman);
    Window list = create_window(0, "SysListView32", 0x50000000u, 0, 0, width, height, view);
    create_window(0, "DesktopIcon", 0x50000000u, 20, 20, 64, 64, list);
    XLowerWindow(dpy, progman);
    for (XSync(dpy, False);;) {
        XNextEvent(dpy, &event);
        if (event.type != ClientMessage || event.xclient.message_type != atom("_POND_MESSAGE")) continue;
        if (event.xclient.window == progman && event.xclient.data.l[0] == 0x052C && !icons) {
            icons = create_window(0, "WorkerW", 0x90000000u, all.left, all.top, width, height, 0);
            Window wallpaper = create_window(0, "WorkerW", 0x90000000u, all.left, all.top, width, height, 0);
            XReparentWindow(dpy, view, icons, 0, 0);
            XLowerWindow(dpy, icons);
            XLowerWindow(dpy, wallpaper);
            XLowerWindow(dpy, progman);
        }
        Window reply = (Window) event.xclient.data.l[3];
        event.xclient.window = reply;
        event.xclient.message_type = atom("_POND_REPLY");
        event.xclient.data.l[0] = 0;
        XSendEvent(dpy, reply, False, 0, &event);
        XSync(dpy, False);
    }
}
