/*
 * Runs a command-line helper whose first argument picks an action: a built-in self-test, a
 * diagnosis, pointer-input routing, a window identity check, keeping a window mounted as a desktop
 * host, or recovering it. Arguments go into a case-insensitive map, and window handles arrive as
 * decimal text cut to their low 32 bits. Every handle is checked against the owner process id
 * before PondDesktopHost or PondDesktopInput act on it. Results go to standard output as one JSON
 * object per line; the exit code is 1 for a caught exception, 2 for a failed identity check, host
 * attach or one-shot recovery, and 0 otherwise. The self-test methods drive the monitor, tracker
 * and input classes with scripted callbacks and clock values, and throw on the first unmet
 * expectation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;

public static class PondHelperProgram {
    /// <summary>
    /// Shared by Emit and by the packet round-trip check in TestInputRouting.
    /// </summary>
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    [DllImport("user32.dll", CharSet=CharSet.Unicode)]
    private static extern IntPtr CreateWindowEx(uint ex, string cls, string title, uint style,
        int x, int y, int w, int h, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);
    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(IntPtr hwnd);

    /// <summary>
    /// Pairs alternating key and value arguments, so Data("ok", true) gives {"ok": true}. Keys must
    /// be strings. An odd count reads past the end and throws, and a repeated key makes Add throw;
    /// Main reports either as helper_error.
    /// </summary>
    private static Dictionary<string, object> Data(params object[] values) {
        var result = new Dictionary<string, object>();
        for (int index = 0; index < values.Length; index += 2) result.Add((string) values[index], values[index + 1]);
        return result;
    }
    /// <summary>
    /// Flushes after each line so a process reading the pipe gets each state line without waiting
    /// for more output, which matters in the watch loops that only write on change.
    /// </summary>
    private static void Emit(Dictionary<string, object> data) {
        Console.WriteLine(Json.Serialize(data));
        Console.Out.Flush();
    }
    /// <summary>
    /// Keeps only the low 32 bits, so a handle sign-extended to 64 bits and the same handle passed
    /// as an unsigned 32-bit value give one IntPtr. SelfTest traces it: 18446744071562067969 is
    /// 0xFFFFFFFF80000001, the mask leaves 0x80000001, and ToInt64 gives 2147483649. Empty or
    /// non-numeric text throws FormatException.
    /// </summary>
    private static IntPtr Handle(string value) {
        ulong raw = ulong.Parse(value, CultureInfo.InvariantCulture);
        return new IntPtr((long) (raw & 0xffffffffUL));
    }
    /// <summary>
    /// Lookups ignore case because Main builds args with OrdinalIgnoreCase.
    /// </summary>
    private static string Value(Dictionary<string, string> args, string key, string fallback) {
        string value;
        return args.TryGetValue(key, out value) ? value : fallback;
    }
    /// <summary>
    /// Each handle from the command line passes this check before use. SelfTest expects it to
    /// accept a window of the current process and to reject that window for the next process id.
    /// </summary>
    private static bool Owned(IntPtr child, uint owner) {
        return PondDesktopHost.RecoveryWindowIdentity(child, owner);
    }
    /// <summary>
    /// Reads PondDesktopHost's static state, so it reflects the last Ensure or RecoveryMaintain
    /// call and must be built after that call in a pass. The recovery watch loop overwrites
    /// compatibility and adds recovering on the returned dictionary.
    /// </summary>
    private static Dictionary<string, object> HostState(IntPtr child, bool attached) {
        return Data("type", "desktop-host", "attached", attached,
            "monitor", PondDesktopHost.MonitorName,
            "mode", PondDesktopHost.Mode,
            "compatibility", "organizer-aware",
            "runtimeAction", PondDesktopHost.RuntimeAction,
            "reason", PondDesktopHost.RuntimeReason,
            "runtimeDetails", PondDesktopHost.RuntimeDetails,
            "runtimeBefore", PondDesktopHost.RuntimeBefore,
            "coveringProcess", PondDesktopHost.CoveringProcess(child),
            "fullscreenProtectedCount", PondDesktopHost.FullscreenProtectedCount);
    }
    /// <summary>
    /// Every health flag set and a WorkerW parent. Fields left out, such as foregroundApp and code,
    /// keep their defaults. Each call gives a new value, so tests reset state by reassigning.
    /// </summary>
    private static PondDesktopHost.RuntimeSnapshot RuntimeSample() {
        return new PondDesktopHost.RuntimeSnapshot{childExists=true, monitorPresent=true,
            childStyle=true, parentOwned=true, parentRoot=true, parentVisible=true,
            parentClass="WorkerW", iconsPresent=true, iconsVisible=true,
            iconsAbove=true, boundsMatch=true, childVisible=true};
    }
    /// <summary>
    /// Scripts PondRuntimeMonitor over a timeline in milliseconds. The callbacks only count calls
    /// and edit the captured state.
    /// </summary>
    private static void TestRuntimeStructure() {
        var monitor = new PondRuntimeMonitor();
        var state = RuntimeSample();
        int hides = 0, shows = 0, repairs = 0;
        // The lambda reads the variable, not a copy, so later reassignments of state are seen by
        // the same monitor.
        Func<PondDesktopHost.RuntimeSnapshot> snapshot = () => state;
        Func<bool> show = () => { shows++; state.childVisible = true; return true; };
        Action hide = () => { hides++; state.childVisible = false; };
        Func<bool> repair = () => { repairs++; state = RuntimeSample(); return true; };
        // A healthy snapshot must pass with no action.
        if (!monitor.Tick(snapshot, show, hide, repair, 0L)) throw new Exception("Healthy runtime failed");
        // With an app in front and the shell parent hidden, ticks 9 s apart must neither hide nor
        // repair. When the parent is visible again the tick must succeed without a show, since the
        // child never stopped being visible.
        state.parentVisible = false; state.foregroundApp = true;
        monitor.Tick(snapshot, show, hide, repair, 1000L);
        monitor.Tick(snapshot, show, hide, repair, 10000L);
        if (hides != 0 || repairs != 0) throw new Exception("App switch hid or reparented valid child");
        state.parentVisible = true; state.foregroundApp = false;
        if (!monitor.Tick(snapshot, show, hide, repair, 11000L) || shows != 0)
            throw new Exception("Shell visibility did not resume without mutation");
        // Icons missing from 12000 to 16000 and back at 17000: a loss of this length must not lead
        // to hide or repair.
        state.iconsPresent = false;
        monitor.Tick(snapshot, show, hide, repair, 12000L);
        monitor.Tick(snapshot, show, hide, repair, 16000L);
        state.iconsPresent = true;
        if (!monitor.Tick(snapshot, show, hide, repair, 17000L) || hides != 0 || repairs != 0)
            throw new Exception("Icon transition caused reparent");
        // A hidden child under a valid parent must be fixed by one show call, not by repair.
        state.childVisible = false;
        if (!monitor.Tick(snapshot, show, hide, repair, 18000L) || shows != 1 || repairs != 0)
            throw new Exception("Hidden child required reparent instead of show");
        // A bounds mismatch with an app in front must cause no action across 6 s; once the desktop
        // is in front, at 26000, it gets exactly one repair.
        state.boundsMatch = false; state.foregroundApp = true;
        monitor.Tick(snapshot, show, hide, repair, 19000L);
        monitor.Tick(snapshot, show, hide, repair, 25000L);
        if (hides != 0 || repairs != 0) throw new Exception("Foreground bounds transition mutated window");
        state.foregroundApp = false;
        if (!monitor.Tick(snapshot, show, hide, repair, 26000L) || repairs != 1)
            throw new Exception("Persistent bounds did not repair on desktop");
        // A foreign parent differs from the cases above: the first tick must hide at once even
        // with an app in front, but repair waits until the desktop is in front, at 30000, bringing
        // repairs to 2.
        state.parentOwned = false; state.foregroundApp = true;
        monitor.Tick(snapshot, show, hide, repair, 27000L);
        if (hides != 1 || repairs != 1) throw new Exception("Unsafe foreign parent not hidden or stole foreground");
        state.foregroundApp = false;
        if (!monitor.Tick(snapshot, show, hide, repair, 30000L) || repairs != 2)
            throw new Exception("Unsafe parent did not recover");
        // ClassifyRuntime must report icons below the pond as icons_below_pond with unsafeLayer
        // set, and accept a Progman parent as healthy like WorkerW.
        state = RuntimeSample(); state.iconsAbove = false;
        state.code = PondDesktopHost.ClassifyRuntime(state);
        if (!state.unsafeLayer || state.code != "icons_below_pond") throw new Exception("Icon safety lost");
        state = RuntimeSample(); state.parentClass = "Progman";
        if (PondDesktopHost.ClassifyRuntime(state) != "healthy") throw new Exception("Actual Progman parent rejected");
        // With bounds mismatched and every repair failing, a new monitor ticked at 0, 2100 and
        // 3100 must try repair exactly once.
        state = RuntimeSample(); state.boundsMatch = false;
        monitor = new PondRuntimeMonitor(); int failed = 0;
        Func<bool> failedRepair = () => { failed++; return false; };
        monitor.Tick(snapshot, show, hide, failedRepair, 0L);
        monitor.Tick(snapshot, show, hide, failedRepair, 2100L);
        monitor.Tick(snapshot, show, hide, failedRepair, 3100L);
        if (failed != 1) throw new Exception("Runtime repair not rate limited");
    }
    /* One pass restores the controls to below the app and above the Windows
       desktop icons, and a minimized window is restored; a window hidden on
       purpose and a hidden shell are left alone without extra actions. */
    private static void TestControlsOrder() {
        IntPtr ui = new IntPtr(1), shell = new IntPtr(2), application = new IntPtr(3), image = new IntPtr(4);
        // The list is the z-order with index 0 on top: ui below application and above image and
        // shell, a layout maintain must leave alone.
        var order = new List<IntPtr> { application, ui, image, shell };
        int places = 0, restores = 0; bool hidden = false, minimized = false, shellHidden = false;
        // Returns the window directly above the candidate, or IntPtr.Zero for the top one. It
        // reads the order variable, so the reassignments below swap in new layouts.
        Func<IntPtr, IntPtr> previous = candidate => {
            int index = order.IndexOf(candidate); return index <= 0 ? IntPtr.Zero : order[index - 1];
        };
        Func<IntPtr, bool> visible = candidate => candidate == ui ? !hidden : !shellHidden;
        Func<IntPtr, bool> iconic = candidate => candidate == ui && minimized;
        Action restore = () => { restores++; minimized = false; };
        // Moves ui directly below the anchor, or to the top when the anchor is Zero. For example,
        // place(application) on {application, image, shell, ui} gives {application, ui, image,
        // shell}.
        Func<IntPtr, bool> place = anchor => {
            places++; order.Remove(ui);
            order.Insert(anchor == IntPtr.Zero ? 0 : order.IndexOf(anchor) + 1, ui);
            return true;
        };
        // The test reads a true result as a change and counts places and restores to tell which
        // action was taken.
        Func<bool> maintain = () => PondDesktopInput.MaintainControls(ui, shell, previous, visible, iconic, restore, place);
        // A hundred polls of the healthy layout must never report a move.
        for (int cycle = 0; cycle < 100; cycle++) {
            if (maintain()) throw new Exception("Healthy UI moved");
        }
        // ui below the shell: one pass must put it between application and shell, and the next
        // pass must not place again, so places stays 1.
        order = new List<IntPtr> { application, image, shell, ui };
        if (!maintain() || order.IndexOf(ui) > order.IndexOf(shell) || order.IndexOf(ui) < order.IndexOf(application))
            throw new Exception("UI not restored below app and above desktop");
        maintain();
        if (places != 1) throw new Exception("UI reordered on every poll");
        // A minimized ui is restored once; hidden and minimized it must be left alone; a hidden
        // shell must also lead to no action.
        minimized = true; if (!maintain() || restores != 1) throw new Exception("Minimized UI not restored");
        hidden = true; minimized = true;
        if (maintain() || restores != 1) throw new Exception("Intentional probe hide overridden");
        hidden = false; shellHidden = true;
        if (maintain() || restores != 1) throw new Exception("Hidden shell modified");
        shellHidden = false; minimized = false;
        // After the shell comes to the top, the expected repair puts ui at index 0 and the shell
        // at index 1, above application.
        order = new List<IntPtr> { shell, ui, application };
        if (!maintain() || order[0] != ui || order[1] != shell) throw new Exception("Show Desktop order not repaired");
        Console.WriteLine("{\"test\":\"controls-live-z-order\",\"ok\":true}");
    }
    /// <summary>
    /// Tests run in a fixed order and each writes its own result line. The first failed expectation
    /// throws, and Main turns it into a helper_error line with exit code 1.
    /// </summary>
    private static int SelfTest() {
        TestControlsOrder();
        TestFullscreenProtection();
        TestInputRouting();
        TestRecoveryMonitor();
        TestRuntimeStructure();
        // SameWindow must treat 0x80000001 written as a long and the same bits sign-extended from
        // an int as one window, tell 0x80000001 from 0x80000002, and never match Zero with a real
        // handle.
        if (!PondDesktopInput.SameWindow(new IntPtr(0x80000001L), new IntPtr(unchecked((int) 0x80000001))) ||
            PondDesktopInput.SameWindow(new IntPtr(0x80000001L), new IntPtr(0x80000002L)) ||
            PondDesktopInput.SameWindow(IntPtr.Zero, new IntPtr(1)))
            throw new Exception("Input HWND identity comparison failed");
        IntPtr exact = Handle("18446744071562067969");
        if (exact.ToInt64() != 0x80000001L) throw new Exception("Handle normalization failed");
        // Style 0x80000000 is WS_POPUP without WS_VISIBLE, so the window stays hidden. It gives
        // Owned a real handle of this process, and the finally destroys it even when the check
        // throws.
        IntPtr child = CreateWindowEx(0, "STATIC", "", 0x80000000, 0, 0, 1, 1,
            IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        if (child == IntPtr.Zero) throw new Exception("Test window creation failed");
        try {
            uint owner = (uint) System.Diagnostics.Process.GetCurrentProcess().Id;
            if (!Owned(child, owner) || Owned(child, owner + 1))
                throw new Exception("Identity validation failed");
        } finally { DestroyWindow(child); }
        Emit(Data("ok", true, "test", "hidden-window-identity-and-handle-boundaries", "powerShellRequired", false));
        return 0;
    }
    /* Exercises fixed-outcome fullscreen protection without a display adapter. */
    private static void TestFullscreenProtection() {
        // The two trackers model two monitors; an update to one must not show up in the other.
        var tracker = new PondFullscreenTracker();
        var isolated = new PondFullscreenTracker();
        // A fullscreen window is to be taken only when seen in the foreground, then kept after it
        // loses focus, as with alt-tab.
        var sample = new PondFullscreenTracker.Sample { Handle = 101, Owner = 20, Fullscreen = true, Foreground = true };
        tracker.Update(new[] { sample }); isolated.Update(new PondFullscreenTracker.Sample[0]);
        if (!tracker.Contains(101, 20) || isolated.Count != 0) throw new Exception("Per-monitor isolation failed");
        sample.Foreground = false; tracker.Update(new[] { sample });
        if (!tracker.Contains(101, 20)) throw new Exception("Alt-tab protection lost");
        // A fullscreen window first seen in the background must never be added.
        var background = new PondFullscreenTracker.Sample { Handle = 102, Owner = 21, Fullscreen = true, Foreground = false };
        tracker.Update(new[] { sample, background });
        if (tracker.Contains(102, 21) || tracker.Count != 1) throw new Exception("Unobserved background window protected");
        // An update without the window drops it, and the other tracker may take it when it is seen
        // there in the foreground.
        tracker.Update(new PondFullscreenTracker.Sample[0]); sample.Foreground = true;
        isolated.Update(new[] { sample });
        if (tracker.Count != 0 || !isolated.Contains(101, 20)) throw new Exception("Monitor move failed");
        // The same handle with owner 22 must not keep the protection of owner 20.
        sample.Owner = 22; sample.Foreground = false;
        isolated.Update(new[] { sample });
        if (isolated.Count != 0) throw new Exception("Reused window identity accepted");
        // Leaving fullscreen must release protection on the next update.
        sample.Foreground = true; sample.Fullscreen = true;
        isolated.Update(new[] { sample }); sample.Fullscreen = false;
        isolated.Update(new[] { sample });
        if (isolated.Count != 0) throw new Exception("Windowed mode did not release protection");
        // Arguments read as a left, top, right, bottom rectangle and then a monitor rectangle;
        // true is expected only when the first spans the whole second. For example, 0..5120 covers
        // a monitor at 2560..5120, 100..2800 misses 0..100 of a 0..2560 monitor, and a bottom of
        // 1550 falls short of 1600. Negative coordinates occur for monitors left of or above the
        // primary.
        if (!PondFullscreenTracker.Covers(0, 0, 2560, 1600, 0, 0, 2560, 1600) ||
            PondFullscreenTracker.Covers(0, 0, 2560, 1600, 2560, 0, 4000, 2560) ||
            !PondFullscreenTracker.Covers(-2160, -400, 0, 3440, -2160, -400, 0, 3440) ||
            PondFullscreenTracker.Covers(100, 0, 2800, 1600, 0, 0, 2560, 1600) ||
            PondFullscreenTracker.Covers(100, 0, 2800, 1600, 2560, 0, 4000, 1600) ||
            !PondFullscreenTracker.Covers(0, 0, 5120, 1600, 2560, 0, 5120, 1600) ||
            PondFullscreenTracker.Covers(0, 0, 2560, 1550, 0, 0, 2560, 1600))
            throw new Exception("Fullscreen physical bounds failed");
        Emit(Data("ok", true, "test", "fullscreen-per-monitor-alt-tab-move-identity-and-physical-bounds"));
    }
    /// <summary>
    /// Real windows are used because DesktopHit and InputRole look at parentage.
    /// </summary>
    private static void TestInputRouting() {
        IntPtr scene = IntPtr.Zero, controls = IntPtr.Zero, button = IntPtr.Zero, owned = IntPtr.Zero;
        try {
            scene = CreateWindowEx(0, "STATIC", "", 0x80000000, 0, 0, 10, 10, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            controls = CreateWindowEx(0, "STATIC", "", 0x80000000, 0, 0, 10, 10, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            // Style 0x40000000 is WS_CHILD, so button is a child of controls; owned is an
            // unrelated hidden window of this process.
            button = CreateWindowEx(0, "BUTTON", "", 0x40000000, 0, 0, 5, 5, controls, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            owned = CreateWindowEx(0, "STATIC", "", 0x80000000, 0, 0, 10, 10, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            if (scene == IntPtr.Zero || controls == IntPtr.Zero || button == IntPtr.Zero || owned == IntPtr.Zero)
                throw new Exception("Input test window creation failed");
            // Only the scene window itself counts as a desktop hit; controls, its child, another
            // own window and Zero must be refused.
            if (!PondDesktopInput.DesktopHit(scene, scene, controls)) throw new Exception("Scene route rejected");
            if (PondDesktopInput.DesktopHit(controls, scene, controls) ||
                PondDesktopInput.DesktopHit(button, scene, controls) ||
                PondDesktopInput.DesktopHit(owned, scene, controls) ||
                PondDesktopInput.DesktopHit(IntPtr.Zero, scene, controls))
                throw new Exception("Non-desktop route accepted");
            if (PondDesktopInput.InputRole(button, scene, controls) != "controls" ||
                PondDesktopInput.InputRole(owned, scene, controls) != "own-other-window")
                throw new Exception("Window roles confused");
            // The packet must parse back with displayId still a string, and x and traceId
            // unchanged.
            var packet = Json.Deserialize<Dictionary<string, object>>(
                PondDesktopInput.PointerPacket("feed", "3985210062", .25, .75, 7));
            if ((string) packet["displayId"] != "3985210062" || Convert.ToDouble(packet["x"]) != .25 || Convert.ToInt32(packet["traceId"]) != 7)
                throw new Exception("Input packet roundtrip failed");
            Emit(Data("ok", true, "test", "input-real-window-parentage-scene-controls-button-popup-and-json"));
        } finally {
            // The child is destroyed before its parent, since destroying controls would take the
            // button with it and leave its handle stale. A handle is destroyed only if its
            // creation got that far.
            if (button != IntPtr.Zero) DestroyWindow(button);
            if (controls != IntPtr.Zero) DestroyWindow(controls);
            if (owned != IntPtr.Zero) DestroyWindow(owned);
            if (scene != IntPtr.Zero) DestroyWindow(scene);
        }
    }
    /* Controlled probe for hidden/resume/show races across two monitors. */
    private static void TestRecoveryMonitor() {
        // Expectations: an unsafe layer is hidden at once without repair, a safe one is shown
        // again, repair waits until the layer stays unsafe, and failing repairs are limited.
        var monitor = new PondRecoveryMonitor();
        var other = new PondRecoveryMonitor();
        bool safe = true, visible = true;
        int shows = 0, repairs = 0, hides = 0;
        Func<bool> layer = () => safe, attached = () => visible;
        Func<bool> show = () => { shows++; visible = true; return true; };
        Action hide = () => { hides++; visible = false; };
        Func<bool> repair = () => { repairs++; safe = true; return true; };
        if (!monitor.Tick(layer, attached, show, hide, repair, 0L) || shows != 0 || repairs != 0)
            throw new Exception("Healthy pond mutated");
        // At 1000 the tick must return false and hide, with no repair yet.
        safe = false;
        if (monitor.Tick(layer, attached, show, hide, repair, 1000L) || visible || repairs != 0)
            throw new Exception("Unsafe pond not hidden");
        /* The second screen remains healthy and independent throughout. */
        if (!other.Tick(() => true, () => true, () => { throw new Exception("Second screen shown"); },
                () => { throw new Exception("Second screen hidden"); }, () => { throw new Exception("Second screen repaired"); }, 1100L))
            throw new Exception("Second screen affected");
        // Becoming safe while hidden must lead to one show and no repair, so the hidden state
        // cannot block its own recovery.
        safe = true;
        if (!monitor.Tick(layer, attached, show, hide, repair, 2000L) || shows != 1 || repairs != 0)
            throw new Exception("Hidden pond recovery deadlock");
        // Unsafe from 3000: no repair by 5000, one repair at 6000.
        safe = false; monitor.Tick(layer, attached, show, hide, repair, 3000L);
        monitor.Tick(layer, attached, show, hide, repair, 5000L);
        if (repairs != 0) throw new Exception("Repair not debounced");
        if (!monitor.Tick(layer, attached, show, hide, repair, 6000L) || repairs != 1)
            throw new Exception("Damaged mount did not recover");
        // With repair always failing over sixteen ticks from 0 to 15000, only two attempts are
        // expected and the pond must stay hidden.
        safe = false; int attempts = 0; var gaveUp = new PondRecoveryMonitor();
        Func<bool> failRepair = () => { attempts++; return false; };
        for (int time = 0; time <= 15000; time += 1000) gaveUp.Tick(layer, attached, show, hide, failRepair, time);
        if (attempts != 2 || visible) throw new Exception("Recovery backoff failed");
        // Starting hidden with a safe layer and a show that makes it unsafe, Tick must return
        // false and leave the pond hidden, so the layer has to be checked again after showing.
        safe = true; var raced = new PondRecoveryMonitor(); visible = false;
        Func<bool> unsafeShow = () => { visible = true; safe = false; return true; };
        if (raced.Tick(layer, attached, unsafeShow, hide, repair, 0L) || visible)
            throw new Exception("Unsafe show race accepted");
        Emit(Data("ok", true, "test", "recovery-hidden-resume-two-monitors-backoff-and-show-race"));
    }
    public static int Main(string[] raw) {
        // UTF8Encoding(false) writes no byte order mark, so the first line starts with '{'. phase
        // names the step in progress and is reported if anything throws.
        Console.OutputEncoding = new UTF8Encoding(false); string phase="arguments";
        try {
            if (raw.Length == 0) throw new ArgumentException("Missing helper command");
            string command = raw[0];
            // Runs before argument parsing, so any further arguments are ignored.
            if (command == "self-test") return SelfTest();
            var args = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string positional = "";
            // A token without a leading dash is the single positional value; a second one throws.
            // Listed switches take no value and are stored as "true"; any other dash token takes
            // the next token, even one starting with a dash. A repeated key keeps the last value.
            // For example, "host 123 -OwnerProcessId 40 -Watch" gives positional 123,
            // -OwnerProcessId 40 and -Watch true.
            for (int index = 1; index < raw.Length; index++) {
                if (!raw[index].StartsWith("-", StringComparison.Ordinal)) {
                    if (positional != "") throw new ArgumentException("Unexpected positional argument");
                    positional = raw[index]; continue;
                }
                string key = raw[index];
                bool flag = Array.Exists(new[] { "-Watch", "-VerifyLayer", "-VerifyVisible", "-SkipIconHost", "-Diagnose", "-ControlsOnly" },
                    item => string.Equals(item, key, StringComparison.OrdinalIgnoreCase));
                if (flag) { args[key] = "true"; continue; }
                if (index + 1 >= raw.Length) throw new ArgumentException("Missing argument value");
                args[key] = raw[++index];
            }
            // The only command after parsing that needs no owner id.
            if (command == "diagnose") { Emit(Data("reason", PondDesktopDiagnosis.Reason())); return 0; }
            phase = "convert-handle";
            // Missing or 0 throws ArgumentException; non-numeric text throws FormatException,
            // reported with phase convert-handle.
            uint ownerId = uint.Parse(Value(args, "-OwnerProcessId", "0"), CultureInfo.InvariantCulture);
            if (ownerId == 0) throw new ArgumentException("Owner process is required");
            if (command == "input") {
                string sceneValue = Value(args, "-SceneHandles", "");
                IntPtr controls = Handle(Value(args, "-ControlsHandle", "0"));
                phase = "identity"; if (!Owned(controls, ownerId)) throw new ArgumentException("Controls identity invalid");
                // The controls window is checked before either input mode runs.
                if (args.ContainsKey("-ControlsOnly")) { phase = "controls"; PondDesktopInput.RunControls(controls); return 0; }
                var checkedScenes = new List<string>();
                // An empty -SceneHandles splits into one empty string, which Handle rejects.
                // Checked handles go on as normalized decimal text, so a sign-extended value
                // reaches Run in its 32-bit form.
                foreach (string sceneHandle in sceneValue.Split(',')) {
                    IntPtr scene = Handle(sceneHandle);
                    if (!Owned(scene, ownerId)) throw new ArgumentException("Scene identity invalid");
                    checkedScenes.Add(scene.ToInt64().ToString(CultureInfo.InvariantCulture));
                }
                phase = "run"; PondDesktopInput.Run(string.Join(",", checkedScenes.ToArray()), controls, Value(args, "-DisplayIds", ""),
                    args.ContainsKey("-Diagnose"));
                return 0;
            }
            // For identity, host and recovery the positional value is the pond window; without
            // one, Handle("") throws. A failed check gives exit code 2 with recovery fields
            // instead of an exception.
            IntPtr child = Handle(positional); phase = "identity";
            if (!Owned(child, ownerId)) {
                Emit(Data("attached", false, "identityValid", false, "reason", PondDesktopHost.RecoveryReason,
                    "strategy", "identity-check", "attempts", PondDesktopHost.RecoveryEvents));
                return 2;
            }
            if (command == "identity") {
                Emit(Data("identityValid", true, "reason", "verified"));
                return 0;
            }
            // Runs for any remaining command, so an unknown one is rejected only after
            // initialization.
            phase = "initialize"; PondDesktopHost.Initialize(child, Value(args, "-MonitorName", ""));
            phase = "run";
            if (command == "host") {
                // Each pass takes the desktop signature and protected count before refreshing. A
                // line is written only when either changed, Ensure failed, or a runtime action is
                // set, so a steady state stays quiet. The loop ends with exit 0 when the window no
                // longer exists.
                if (args.ContainsKey("-Watch")) {
                    while (PondDesktopHost.IsWindow(child)) {
                        string before = PondDesktopHost.DesktopSignature(child);
                        int protectedBefore = PondDesktopHost.FullscreenProtectedCount;
                        PondDesktopHost.UpdateRuntimeFullscreen(child);
                        bool watchCurrent = PondDesktopHost.Ensure(child, false);
                        if (before != PondDesktopHost.DesktopSignature(child) || !watchCurrent ||
                                PondDesktopHost.RuntimeAction != "" ||
                                protectedBefore != PondDesktopHost.FullscreenProtectedCount)
                            Emit(HostState(child, watchCurrent));
                        System.Threading.Thread.Sleep(1000);
                    }
                    return 0;
                }
                // Up to eight tries with a 400 ms pause after each failure, about 3.2 s at worst.
                bool attachedNow = false;
                for (int attempt = 0; attempt < 8 && !attachedNow; attempt++) {
                    attachedNow = PondDesktopHost.Ensure(child, true);
                    if (!attachedNow) System.Threading.Thread.Sleep(400);
                }
                Emit(HostState(child, attachedNow));
                return attachedNow ? 0 : 2;
            }
            if (command != "recovery") throw new ArgumentException("Unknown helper command");
            // Verification always exits 0. Pixels are checked only for -VerifyVisible after a
            // valid layer; layer_order_failed takes precedence over visual_occluded, and the
            // reason is empty when both pass.
            if (args.ContainsKey("-VerifyLayer") || args.ContainsKey("-VerifyVisible")) {
                bool layerValid = PondDesktopHost.RecoveryCheck(child, true);
                bool pixelsVisible = args.ContainsKey("-VerifyVisible") && layerValid &&
                    PondDesktopHost.RecoveryPixelsVisible(child);
                Emit(Data("attached", layerValid, "pixelsVisible", pixelsVisible, "code", PondDesktopHost.RecoveryCheckCode,
                    "reason", !layerValid ? "layer_order_failed" : args.ContainsKey("-VerifyVisible") &&
                        !pixelsVisible ? "visual_occluded" : ""));
                return 0;
            }
            if (args.ContainsKey("-Watch")) {
                // Starts true so the first failed pass is reported. A line is written when the
                // result flips, a runtime action is set, or the protected count changes.
                bool previous = true;
                while (PondDesktopHost.IsWindow(child)) {
                    int protectedBefore = PondDesktopHost.FullscreenProtectedCount;
                    PondDesktopHost.UpdateRuntimeFullscreen(child);
                    bool current = PondDesktopHost.RecoveryMaintain(child, ownerId);
                    if (current != previous || PondDesktopHost.RuntimeAction != "" ||
                            protectedBefore != PondDesktopHost.FullscreenProtectedCount) {
                        var recoveryState = HostState(child, current);
                        recoveryState["recovering"] = !current;
                        recoveryState["compatibility"] = "recovery-safe";
                        Emit(recoveryState);
                    }
                    previous = current;
                    System.Threading.Thread.Sleep(1000);
                }
                return 0;
            }
            // One attempt; the result picks exit code 0 or 2.
            bool recovered = PondDesktopHost.Recover(child, ownerId, args.ContainsKey("-SkipIconHost"));
            Emit(Data("attached", recovered, "monitor", PondDesktopHost.MonitorName, "mode", 0,
                "strategy", PondDesktopHost.RecoveryStrategy, "reason", PondDesktopHost.RecoveryReason,
                "code", PondDesktopHost.RecoveryCheckCode, "attempts", PondDesktopHost.RecoveryEvents));
            return recovered ? 0 : 2;
        } catch (Exception error) {
            // Walks down at most four inner exceptions, then reports the outer type with the type
            // and message of the deepest one reached.
            var inner = error;
            for (int depth = 0; depth < 4 && inner.InnerException != null; depth++) inner = inner.InnerException;
            Emit(Data("attached", false, "reason", "helper_error", "phase", phase,
                "exceptionType", error.GetType().FullName, "innerType", inner.GetType().FullName, "message", inner.Message));
            return 1;
        }
    }
}
