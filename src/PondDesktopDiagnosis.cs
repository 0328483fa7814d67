/*
 * Probes the Windows desktop through user32 and reports, as a short code string, the first missing
 * piece among Progman, a visible icon view and a WorkerW window. It also keeps a set of fullscreen
 * windows across polling rounds. Each Update rebuilds that set from caller-supplied samples, so
 * Contains reflects only the latest round. Covers is a separate rectangle test with no state.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

/*
 * A plain probe that answers one question only: why the desktop has not taken the window yet.
 */
public static class PondDesktopDiagnosis {
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindow(
        string className,
        string title);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindowEx(
        IntPtr parent,
        IntPtr after,
        string className,
        string title);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(
        EnumWindowsProc callback,
        IntPtr data);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(
        IntPtr window);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(
        IntPtr window,
        StringBuilder name,
        int maxCount);

    /// <summary>
    /// The checks run in a fixed order, and the first one that fails names the result.
    /// </summary>
    public static string Reason() {
        IntPtr progman = FindWindow(
            "Progman",
            null);

        if (progman == IntPtr.Zero) {
            return "explorer_unavailable";
        }

        IntPtr iconHost = IntPtr.Zero;

        // The callback stops at the first top-level window that is visible and has a visible
        // SHELLDLL_DefView child. The false return of EnumWindows after that early stop is
        // ignored.
        EnumWindows(
            delegate(IntPtr top, IntPtr unused) {
                IntPtr view = FindWindowEx(
                    top,
                    IntPtr.Zero,
                    "SHELLDLL_DefView",
                    null);

                if (
                    view != IntPtr.Zero
                    && IsWindowVisible(top)
                    && IsWindowVisible(view)
                ) {
                    iconHost = top;
                    return false;
                }

                return true;
            },
            IntPtr.Zero);

        if (iconHost == IntPtr.Zero) {
            return "icons_unavailable";
        }

        // A WorkerW that is a direct child of Progman counts. If there is none, the second pass
        // looks among top-level windows.
        bool workerFound =
            FindWindowEx(
                progman,
                IntPtr.Zero,
                "WorkerW",
                null)
            != IntPtr.Zero;

        EnumWindows(
            delegate(IntPtr top, IntPtr unused) {
                // A 64-character buffer suffices because only the exact name "WorkerW" is
                // compared. A longer, truncated name never equals it.
                StringBuilder buffer =
                    new StringBuilder(64);

                if (
                    GetClassName(top, buffer, buffer.Capacity) > 0
                    && buffer.ToString() == "WorkerW"
                ) {
                    workerFound = true;
                    return false;
                }

                return true;
            },
            IntPtr.Zero);

        if (!workerFound) {
            return "worker_unavailable";
        }

        // Reached only when Progman, visible icons and some WorkerW all exist, so none of these
        // probes explains the failure.
        return "attach_failed";
    }

    private delegate bool EnumWindowsProc(
        IntPtr window,
        IntPtr data);
}

/*
 * Remembers which windows are fullscreen: once remembered, a fullscreen window stays so after the
 * focus moves away.
 */
public sealed class PondFullscreenTracker {
    public sealed class Sample {
        public long Handle;
        public uint Owner;
        public bool Fullscreen;
        public bool Foreground;
    }

    /// <summary>
    /// Maps each window handle to the owner value recorded when the window was admitted.
    /// </summary>
    private Dictionary<long, uint> remembered =
        new Dictionary<long, uint>();

    public int Count {
        get { return remembered.Count; }
    }

    /* Matches only the remembered window: another window that happens to have the same Handle does
       not count. */
    public bool Contains(long handle, uint owner) {
        uint saved;

        // An owner of 0 never matches, even if the handle is stored.
        return owner != 0
            && remembered.TryGetValue(handle, out saved)
            && saved == owner;
    }

    /*
     * Decides anew which windows are fullscreen.
     *
     * Only a window that has the focus and really fills its monitor is admitted; one already
     * remembered stays.
     */
    public void Update(IEnumerable<Sample> samples) {
        // A fresh map drops every remembered window that is missing from the samples or no longer
        // fullscreen. For example, window 5 is admitted while focused. It stays while unfocused
        // but still fullscreen. After one sample with Fullscreen false, it needs the focus again
        // to return.
        Dictionary<long, uint> next =
            new Dictionary<long, uint>();

        foreach (Sample sample in samples) {
            if (
                sample.Handle == 0
                || sample.Owner == 0
                || !sample.Fullscreen
            ) {
                continue;
            }

            if (
                sample.Foreground
                || Contains(sample.Handle, sample.Owner)
            ) {
                // When two samples share a handle, the later owner overwrites the earlier one.
                next[sample.Handle] = sample.Owner;
            }
        }

        remembered = next;
    }

    /*
     * Does this rectangle cover the whole monitor?
     *
     * Each edge has a little allowance (8 px).
     */
    public static bool Covers(
        int left,
        int top,
        int right,
        int bottom,
        int monitorLeft,
        int monitorTop,
        int monitorRight,
        int monitorBottom
    ) {
        const int allowance = 8;

        // Empty rectangles are rejected first. On a 0,0,1920,1080 monitor, -8,-8,1928,1088 covers
        // it, but a left edge of 9 fails because 9 > 0 + 8.
        return right > left
            && bottom > top
            && monitorRight > monitorLeft
            && monitorBottom > monitorTop
            && left <= monitorLeft + allowance
            && top <= monitorTop + allowance
            && right >= monitorRight - allowance
            && bottom >= monitorBottom - allowance;
    }
}
