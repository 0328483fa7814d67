/*
 * Window tool of the stand-in desktop of user32.c, playing the app that owns the scene and
 * controls windows: for each CLASS LEFT TOP WIDTH HEIGHT on its command line it creates a visible
 * top-level window for its own process and prints its handle on a line. With -focus first, the
 * first window takes the input focus (a foreground app). It lives until it is killed or the
 * display ends.
 */
#include "user32.c"

static int display_ended(Display *display) {
    exit(0);
}

int main(int argc, char **argv) {
    XEvent event;
    int focus = argc > 1 && !strcmp(argv[1], "-focus");
    if (!begin()) return 1;
    XSetIOErrorHandler(display_ended);
    for (int index = 1 + focus; index + 4 < argc; index += 5) {
        Window window = create_window(0, argv[index], 0x90000000u, atoi(argv[index + 1]), atoi(argv[index + 2]),
            atoi(argv[index + 3]), atoi(argv[index + 4]), 0);
        if (focus && index == 2) XSetInputFocus(dpy, window, RevertToPointerRoot, CurrentTime);
        printf("%lu\n", window);
    }
    fflush(stdout);
    for (XSync(dpy, False);;) XNextEvent(dpy, &event);
}
