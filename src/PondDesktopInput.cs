/*
 * Polls the cursor and left mouse button about every 16 ms, finds which scene window the pointer
 * is over and whether that spot is bare desktop, and writes the result to standard output as one
 * JSON object per line. Those lines are move and feed packets scaled to 0..1 inside the scene,
 * leave events, coverage changes, and traces and pulses while diagnosing. RunControls runs a
 * separate loop that keeps the controls window just above the shell window overlapping it. The two
 * monitor classes keep state across repeated Tick calls and decide when to show, hide or repair,
 * spacing repairs over time.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Automation;

public static class PondDesktopInput{
  [DllImport("user32.dll")] static extern bool IsWindow(IntPtr h);
  [DllImport("user32.dll")] static extern bool IsChild(IntPtr parent,IntPtr child);
  [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr h);
  [DllImport("user32.dll")] static extern bool IsIconic(IntPtr h);
  [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr h,int command);
  [DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(IntPtr h,int attribute,out int value,int size);
  [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
  [DllImport("user32.dll")] static extern IntPtr MonitorFromWindow(IntPtr h,uint flags);
  [StructLayout(LayoutKind.Sequential)] struct Rect{public int Left,Top,Right,Bottom;}
  [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)] struct MonitorInfo{public int Size;public Rect Monitor;public Rect Work;public uint Flags;}
  [DllImport("user32.dll")] static extern bool GetMonitorInfo(IntPtr monitor,ref MonitorInfo info);
  [StructLayout(LayoutKind.Sequential)] struct Point{public int X,Y;}
  [DllImport("user32.dll")] static extern bool GetCursorPos(out Point p);
  [DllImport("user32.dll")] static extern short GetAsyncKeyState(int key);
  [DllImport("user32.dll")] static extern IntPtr WindowFromPoint(Point p);
  [DllImport("user32.dll")] static extern IntPtr GetAncestor(IntPtr h,uint flags);
  [DllImport("user32.dll")] static extern IntPtr GetWindow(IntPtr h,uint command);
  [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr h,out Rect r);
  [DllImport("user32.dll",CharSet=CharSet.Unicode)] static extern int GetClassName(IntPtr h,StringBuilder s,int n);
  [DllImport("user32.dll",CharSet=CharSet.Unicode)] static extern IntPtr FindWindowEx(IntPtr parent,IntPtr after,string cls,string name);
  [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc callback,IntPtr p);
  delegate bool EnumProc(IntPtr h,IntPtr p);
  [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr h,IntPtr after,int x,int y,int w,int height,uint flags);
  [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
  [DllImport("user32.dll")] static extern int GetWindowLong(IntPtr h,int index);
  [DllImport("user32.dll")] static extern IntPtr SetThreadDpiAwarenessContext(IntPtr context);
  [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h,out uint pid);
  /// <summary>
  /// Reads at most 255 characters of the class name; a failed call yields an empty string.
  /// </summary>
  static string Class(IntPtr h){var s=new StringBuilder(256);GetClassName(h,s,s.Capacity);return s.ToString();}

  /// <summary>
  /// Checks run in order, so a hit inside the scene wins over the controls. A zero scene skips the
  /// scene test. GetAncestor flag 2 asks for the root window, and a WorkerW or Progman root counts
  /// as the desktop shell. A failed process lookup leaves pid 0, which reports "other-app".
  /// </summary>
  public static string InputRole(IntPtr hit,IntPtr scene,IntPtr controls){
    if(hit==IntPtr.Zero)return "no-window";
    if(scene!=IntPtr.Zero&&(SameWindow(hit,scene)||IsChild(scene,hit)))return "scene";
    if(SameWindow(hit,controls)||IsChild(controls,hit))return "controls";
    var root=GetAncestor(hit,2);string cls=Class(root);
    if(cls=="WorkerW"||cls=="Progman")return "shell";
    uint hitPid,controlPid;GetWindowThreadProcessId(hit,out hitPid);GetWindowThreadProcessId(controls,out controlPid);
    return hitPid!=0&&hitPid==controlPid?"own-other-window":"other-app";
  }
  /// <summary>
  /// Shared by Run and TraceClick; clickSequence grows by one on each button press, and it doubles
  /// as the trace id.
  /// </summary>
  static int clickSequence=0,acceptedClicks=0,rejectedClicks=0;
  static string lastClickStage="waiting";
  static void TraceClick(string stage,Point p,IntPtr scene,IntPtr controls,string displayId){
    lastClickStage=stage;
    IntPtr hit=WindowFromPoint(p),root=GetAncestor(hit,2);
    // Position inside the controls window as a fraction, or -1 when its rect is empty or
    // unreadable. For example, bounds 100..300 and a click at x 150 give 0.25.
    Rect bounds;bool hasBounds=GetWindowRect(controls,out bounds)&&bounds.Right>bounds.Left&&bounds.Bottom>bounds.Top;
    double localX=hasBounds?(double)(p.X-bounds.Left)/(bounds.Right-bounds.Left):-1,localY=hasBounds?(double)(p.Y-bounds.Top)/(bounds.Bottom-bounds.Top):-1;
    Console.WriteLine("{\"type\":\"input-trace\",\"traceId\":"+clickSequence+
      ",\"stage\":\""+stage+"\",\"role\":\""+InputRole(hit,scene,controls)+"\""+
      ",\"displayId\":\""+displayId+"\",\"hitHandle\":\""+hit.ToInt64()+"\""+
      ",\"rootHandle\":\""+root.ToInt64()+"\",\"controlsHandle\":\""+controls.ToInt64()+"\""+
      ",\"sceneHandle\":\""+scene.ToInt64()+"\",\"windowClass\":\""+JsonSafe(Class(hit))+"\""+
      ",\"rootClass\":\""+JsonSafe(Class(root))+"\",\"clickX\":"+p.X+",\"clickY\":"+p.Y+
      ",\"controlX\":"+localX.ToString("R",CultureInfo.InvariantCulture)+
      ",\"controlY\":"+localY.ToString("R",CultureInfo.InvariantCulture)+"}");
    Console.Out.Flush();
  }
  /// <summary>
  /// Handles whose low 32 bits match count as one window, so a handle stored sign-extended and one
  /// stored zero-extended still compare equal.
  /// </summary>
  public static bool SameWindow(IntPtr a,IntPtr b){return a==b||(uint)a.ToInt64()==(uint)b.ToInt64();}
  /// <summary>
  /// True only when a visible, non-minimized foreground root that belongs to neither the scene nor
  /// the controls, and is not the shell or a taskbar, covers the scene's monitor. A 2-pixel slack
  /// is allowed: on a 0..1920 monitor a left edge of 2 passes and 3 fails.
  /// </summary>
  static bool FullScreenForeground(IntPtr scene,IntPtr controls){
    IntPtr foreground=GetForegroundWindow();
    if(foreground==IntPtr.Zero||!IsWindowVisible(foreground)||IsIconic(foreground))return false;
    IntPtr root=GetAncestor(foreground,2);
    if(root==GetAncestor(scene,2)||root==GetAncestor(controls,2))return false;
    string c=Class(root);
    if(c=="WorkerW"||c=="Progman"||c=="Shell_TrayWnd"||c=="Shell_SecondaryTrayWnd")return false;
    // Flag 0 returns zero for a window on no monitor, and flag 2 picks the nearest monitor for the
    // scene, so an off-screen foreground never counts.
    IntPtr monitor=MonitorFromWindow(root,0);
    if(monitor==IntPtr.Zero||monitor!=MonitorFromWindow(scene,2))return false;
    // GetMonitorInfo requires Size to be set before the call.
    var info=new MonitorInfo();info.Size=Marshal.SizeOf(typeof(MonitorInfo));Rect w;
    return GetMonitorInfo(monitor,ref info)&&GetWindowRect(root,out w)&&
      w.Left<=info.Monitor.Left+2&&w.Top<=info.Monitor.Top+2&&
      w.Right>=info.Monitor.Right-2&&w.Bottom>=info.Monitor.Bottom-2;
  }
  static bool DesktopAt(Point p,IntPtr scene,IntPtr controls){return DesktopHit(WindowFromPoint(p),scene,controls);}
  /// <summary>
  /// Only the scene itself or the shell behind it counts as desktop; every other role blocks input.
  /// </summary>
  public static bool DesktopHit(IntPtr hit,IntPtr scene,IntPtr controls){
    string r=InputRole(hit,scene,controls);return r=="scene"||r=="shell";
  }
  /// <summary>
  /// Invariant culture keeps '.' as the decimal mark, and the doubled braces emit literal JSON
  /// braces.
  /// </summary>
  public static string PointerPacket(string type,string displayId,double x,double y,int traceId){
    return string.Format(CultureInfo.InvariantCulture,"{{\"type\":\"{0}\",\"displayId\":\"{1}\",\"x\":{2},\"y\":{3},\"traceId\":{4}}}",type,displayId,x,y,traceId);
  }
  /// <summary>
  /// Walks up the UI Automation control view from the point for at most 12 levels. Any interactive
  /// control type rejects the point. Reaching the desktop list view or a shell class accepts it. If
  /// the walk ends or hits the depth cap without either, the point is accepted when at least one
  /// element was seen. No element, or an exception, rejects it.
  /// </summary>
  static bool EmptyDesktop(Point p){
    try{
      var e=AutomationElement.FromPoint(new System.Windows.Point(p.X,p.Y));bool any=false;
      for(int depth=0;e!=null&&depth<12;depth++){
        any=true;var c=e.Current.ControlType;
        if(c==ControlType.ListItem||c==ControlType.Button||c==ControlType.MenuItem||c==ControlType.Hyperlink||c==ControlType.CheckBox||c==ControlType.TreeItem||c==ControlType.DataItem||c==ControlType.Edit||c==ControlType.Slider||c==ControlType.ComboBox||c==ControlType.TabItem||c==ControlType.RadioButton||c==ControlType.ScrollBar||c==ControlType.Spinner||c==ControlType.SplitButton)return false;
        string n=e.Current.ClassName;
        if(n=="SysListView32"||n=="SHELLDLL_DefView"||n=="WorkerW"||n=="Progman")return true;
        e=TreeWalker.ControlViewWalker.GetParent(e);
      }
      return any;
    }catch{}
    return false;
  }
  /// <summary>
  /// Backslashes are escaped first so the backslashes added for quotes are not doubled again.
  /// </summary>
  static string JsonSafe(string value){return value.Replace("\\","\\\\").Replace("\"","\\\"").Replace("\r","").Replace("\n","");}
  static void ReportBlocked(Point point,string reason,IntPtr scene,string displayId){
    // A pid of 0 or an exited process leaves the name as "unknown".
    IntPtr hit=WindowFromPoint(point);uint pid;GetWindowThreadProcessId(hit,out pid);string name="unknown";
    try{name=Process.GetProcessById((int)pid).ProcessName;}catch{}
    Console.WriteLine("{\"type\":\"input-blocked\",\"reason\":\""+reason+"\",\"windowClass\":\""+JsonSafe(Class(hit))+"\",\"rootClass\":\""+JsonSafe(Class(GetAncestor(hit,2)))+"\",\"process\":\""+JsonSafe(name)+"\",\"ownerPid\":"+pid+",\"displayId\":\""+displayId+"\",\"hitHandle\":\""+hit.ToInt64()+"\",\"sceneHandle\":\""+scene.ToInt64()+"\"}");Console.Out.Flush();
  }
  /// <summary>
  /// Win32 calls come in as delegates, so this z-order logic stays separate from the native calls.
  /// The walk goes up from the shell through the previous window. Finding the panel there means it
  /// is already above the shell. Returns true only when a minimized panel was restored or a
  /// placement call succeeded.
  /// </summary>
  public static bool MaintainControls(IntPtr controls,IntPtr shell,Func<IntPtr,IntPtr> previous,Func<IntPtr,bool> visible,Func<IntPtr,bool> iconic,Action restore,Func<IntPtr,bool> place){
    if(controls==IntPtr.Zero||shell==IntPtr.Zero||!visible(controls)||!visible(shell)||iconic(shell))return false;
    bool wasIconic=iconic(controls);bool inShellOrder=false;IntPtr prior=previous(shell);
    // Gives up on a self-loop, and stops after 512 steps.
    for(int i=0;prior!=IntPtr.Zero&&i<512;i++){if(SameWindow(prior,controls)){inShellOrder=true;break;}IntPtr next=previous(prior);if(next==prior)return false;prior=next;}
    // A walk cut off by the 512 cap, with the panel not found, is inconclusive, so nothing is
    // moved.
    if(!inShellOrder&&prior!=IntPtr.Zero)return false;
    if(inShellOrder&&!wasIconic)return false;
    if(wasIconic){
      // If the panel is still minimized after the restore, it is not placed.
      restore();if(iconic(controls))return false;
    }
    // A restore may move the panel, so the window above the shell is read again just before the
    // panel is placed.
    IntPtr anchor=previous(shell);if(SameWindow(anchor,controls))return wasIconic;
    return place(anchor);
  }
  static void OrderControls(IntPtr controls){
    uint shellPid;Rect bounds;
    IntPtr shell=IntPtr.Zero;
    IntPtr progman=FindWindowEx(IntPtr.Zero,IntPtr.Zero,"Progman",null);
    // The shell process is taken from the Progman window's owner; with no Progman the pid is 0 and
    // nothing is ordered.
    GetWindowThreadProcessId(progman,out shellPid);
    if(shellPid==0||!GetWindowRect(controls,out bounds))return;
    // Picks the first visible, non-minimized Progman or WorkerW window of the shell process whose
    // rect overlaps the panel. Attribute 14 is the cloaked state, and a failed query counts as not
    // cloaked. If none matches, shell stays zero and MaintainControls returns false.
    EnumWindows((h,ignored)=>{
      string cls=Class(h);if(cls!="Progman"&&cls!="WorkerW")return true;uint pid;GetWindowThreadProcessId(h,out pid);
      if(pid!=shellPid||!IsWindowVisible(h)||IsIconic(h))return true;
      Rect r;int cloaked;
      if(!GetWindowRect(h,out r)||(DwmGetWindowAttribute(h,14,out cloaked,4)==0&&cloaked!=0))return true;
      if(r.Right<=bounds.Left||r.Left>=bounds.Right||r.Bottom<=bounds.Top||r.Top>=bounds.Bottom)return true;
      shell=h;return false;
    },IntPtr.Zero);
    // GetWindow command 3 returns the window above in z-order. ShowWindow 4 shows the panel
    // without activating it.
    bool restored=MaintainControls(controls,shell,h=>GetWindow(h,3),IsWindowVisible,IsIconic,
      ()=>{ShowWindow(controls,4);},anchor=>{
        // If the anchor is topmost (extended style bit 0x8), the panel is sent to the non-topmost
        // band (-2) instead of being inserted among topmost windows. The flags 0x0013 keep size
        // and position and skip activation.
        if(anchor!=IntPtr.Zero&&(GetWindowLong(anchor,-20)&0x8)!=0)anchor=new IntPtr(-2);
        return SetWindowPos(controls,anchor,0,0,0,0,0x0013);
      });
    if(restored){Console.WriteLine("{\"type\":\"controls-restored\"}");Console.Out.Flush();}
  }
  /// <summary>
  /// Reports the panel state only when it changes, re-orders it every 240 ms, and stops once the
  /// panel window is destroyed.
  /// </summary>
  public static void RunControls(IntPtr controls){
    string previous="";
    while(IsWindow(controls)){
      int cloaked;DwmGetWindowAttribute(controls,14,out cloaked,4);
      string state="\"visible\":"+(IsWindowVisible(controls)?"true":"false")+",\"minimized\":"+
        (IsIconic(controls)?"true":"false")+",\"cloaked\":"+cloaked+",\"foreground\":\""+
        GetForegroundWindow().ToInt64()+"\"";
      if(state!=previous){previous=state;Console.WriteLine("{\"type\":\"controls-state\","+state+"}");Console.Out.Flush();}
      OrderControls(controls);Thread.Sleep(240);
    }
  }
  public static void Run(string handles,IntPtr controls,string displayIds,bool diagnose){
    // Requests per-monitor DPI awareness (-4), so the cursor and window rects share one pixel
    // space. It falls back to process-wide awareness where the thread call does not exist.
    try{SetThreadDpiAwarenessContext(new IntPtr(-4));}catch(EntryPointNotFoundException){SetProcessDPIAware();}
    var rawHandles=handles.Split(',');var ids=displayIds.Split(',');
    if(rawHandles.Length!=ids.Length)throw new Exception("Invalid display mapping");
    IntPtr[] hs=new IntPtr[rawHandles.Length];bool[] covered=new bool[rawHandles.Length];
    // Handles and display ids are parallel lists. Each id is parsed only to reject bad input and
    // is kept as the original string.
    for(int i=0;i<rawHandles.Length;i++){hs[i]=new IntPtr(long.Parse(rawHandles[i],CultureInfo.InvariantCulture));long.Parse(ids[i],CultureInfo.InvariantCulture);}
    Console.WriteLine("{\"type\":\"input-ready\",\"build\":\"input-r5\",\"controlsHandle\":\""+controls.ToInt64()+"\",\"sceneCount\":"+hs.Length+"}");
    // Bounds are printed even when invalid, with whatever the failed call left in the rect.
    for(int i=0;i<hs.Length;i++){Rect r;bool valid=GetWindowRect(hs[i],out r);Console.WriteLine("{\"type\":\"input-bounds\",\"displayId\":\""+ids[i]+"\",\"sceneHandle\":\""+hs[i].ToInt64()+"\",\"valid\":"+(valid?"true":"false")+",\"left\":"+r.Left+",\"top\":"+r.Top+",\"right\":"+r.Right+",\"bottom\":"+r.Bottom+"}");}
    Console.Out.Flush();
    // down starts as the current button state, so a button already held at startup is not a click.
    // nextPulse of -1000 makes the first pulse immediate.
    Stopwatch clock=Stopwatch.StartNew();long nextPulse=-1000;bool down=(GetAsyncKeyState(1)&0x8000)!=0;int ticks=0,lastX=int.MinValue,lastY=int.MinValue,pointerScene=-1;
    while(IsWindow(controls)){
      // Debug output runs for the first 60 seconds, or always when diagnosing.
      bool debugWindow=diagnose||clock.ElapsedMilliseconds<60000;
      if(debugWindow&&clock.ElapsedMilliseconds-nextPulse>=1000){
        nextPulse=clock.ElapsedMilliseconds;
        Console.WriteLine("{\"type\":\"input-pulse\",\"clicks\":"+clickSequence+",\"accepted\":"+acceptedClicks+",\"rejected\":"+rejectedClicks+",\"stage\":\""+lastClickStage+"\"}");
        Console.Out.Flush();
      }
      // The loop ends once every scene window is gone, even if the controls window remains.
      bool alive=false;for(int i=0;i<hs.Length;i++)if(IsWindow(hs[i]))alive=true;
      if(!alive)return;
      // Coverage is checked on every 15th pass. ticks equals 1 inside the first check, which
      // forces an initial report for each display.
      if(ticks++%15==0){
        for(int i=0;i<hs.Length;i++){
          bool nowCovered=IsWindow(hs[i])&&FullScreenForeground(hs[i],controls);
          if(ticks==1||nowCovered!=covered[i]){covered[i]=nowCovered;Console.WriteLine("{\"type\":\"coverage\",\"displayId\":\""+ids[i]+"\",\"covered\":"+(nowCovered?"true":"false")+"}");}
        }
        Console.Out.Flush();
      }
      bool isDown=(GetAsyncKeyState(1)&0x8000)!=0;
      int over=-1;
      Point p;
      // A click is the up-to-down edge only, so a held button counts once.
      bool click=isDown&&!down;
      if(click)clickSequence++;
      if(GetCursorPos(out p)){
        int containedIndex=-1;
        // containedIndex keeps the first scene whose rect holds the point, even if it is blocked.
        // over takes the first scene where the hit is desktop, so with overlapping scenes a later
        // one can still win.
        for(int i=0;i<hs.Length;i++){
          Rect r;
          if(!IsWindow(hs[i])||!GetWindowRect(hs[i],out r)||p.X<r.Left||p.X>=r.Right||p.Y<r.Top||p.Y>=r.Bottom)continue;
          if(containedIndex<0)containedIndex=i;
          if(!DesktopAt(p,hs[i],controls))continue;
          over=i;
          break;
        }
        if(debugWindow&&click) TraceClick(over>=0?"automation-start":(containedIndex>=0?"window-rejected":"outside-scene-bounds"),p,containedIndex>=0?hs[containedIndex]:IntPtr.Zero,controls,containedIndex>=0?ids[containedIndex]:"");
        if(click&&over<0)rejectedClicks++;
        // Sent when the pointer leaves a scene or moves straight into another.
        if(pointerScene>=0&&pointerScene!=over)Console.WriteLine("{\"type\":\"leave\",\"displayId\":\""+ids[pointerScene]+"\"}");
        if(over>=0){
          // Math.Max guards against a zero-width rect. For a scene spanning 0..1920, x 960 gives
          // 0.5.
          Rect r;GetWindowRect(hs[over],out r);double x=(double)(p.X-r.Left)/Math.Max(1,r.Right-r.Left),y=(double)(p.Y-r.Top)/Math.Max(1,r.Bottom-r.Top);
          // The automation check runs only on a press, and its result decides between feed and
          // move.
          bool emitClick=click&&EmptyDesktop(p);
          if(click){if(emitClick)acceptedClicks++;else rejectedClicks++;}
          if(debugWindow&&click)TraceClick(emitClick?"feed-emitted":"automation-rejected",p,hs[over],controls,ids[over]);
          if(debugWindow&&click&&!emitClick)ReportBlocked(p,"interactive-or-inaccessible",hs[over],ids[over]);
          // Unchanged pointer positions send nothing. The trace id is nonzero only for a feed
          // during debugging.
          if(emitClick||p.X!=lastX||p.Y!=lastY||pointerScene!=over)Console.WriteLine(PointerPacket(emitClick?"feed":"move",ids[over],x,y,emitClick&&debugWindow?clickSequence:0));
          lastX=p.X;lastY=p.Y;
        }
        if(over<0){
          if(click){
            // Reports clicks inside a scene rect that land on another window, skipping the panel
            // and taskbars. Unless diagnosing, only windows from the scene's own process are
            // reported, and pid 0 is skipped.
            IntPtr under=WindowFromPoint(p);IntPtr underRoot=GetAncestor(under,2);
            if(!SameWindow(underRoot,GetAncestor(controls,2))&&Class(underRoot)!="Shell_TrayWnd"&&Class(underRoot)!="Shell_SecondaryTrayWnd"){
              for(int i=0;i<hs.Length;i++){
                Rect r;
                if(!IsWindow(hs[i])||!GetWindowRect(hs[i],out r)||p.X<r.Left||p.X>=r.Right||p.Y<r.Top||p.Y>=r.Bottom)continue;
                uint underPid,scenePid;GetWindowThreadProcessId(under,out underPid);GetWindowThreadProcessId(hs[i],out scenePid);
                if(!diagnose&&(underPid==0||underPid!=scenePid))break;
                ReportBlocked(p,"outside-shell",hs[i],ids[i]);break;
              }
            }
          }
        }
        pointerScene=over;
        Console.Out.Flush();
      }else if(debugWindow){
        // GetCursorPos failed, so the click is still counted but only traced.
        if(click){lastClickStage="cursor-unavailable";Console.WriteLine("{\"type\":\"input-trace\",\"traceId\":"+clickSequence+",\"stage\":\"cursor-unavailable\"}");Console.Out.Flush();}
      }
      // The previous button state is stored only after the whole pass, so edge detection compares
      // consecutive polls.
      down=isDown;Thread.Sleep(16);
    }
  }
}

public sealed class PondRuntimeMonitor{
  /// <summary>
  /// nextRepair throttles both the 3-second show retries and the 5-second repairs. uncertainSince
  /// marks the start of the current unhealthy stretch. hiddenByUs makes hide run once per stretch.
  /// </summary>
  long nextRepair;long uncertainSince=-1;bool lastAttached=true,hiddenByUs;
  /// <summary>
  /// Each path stores its result in lastAttached and returns it; the grace period returns the
  /// stored value unchanged.
  /// </summary>
  public bool Tick(Func<PondDesktopHost.RuntimeSnapshot> inspect,Func<bool> show,Action hide,Func<bool> repair,long now){
    var snap=inspect();var code=PondDesktopHost.ClassifyRuntime(snap);snap.code=code;
    if(code=="healthy"){uncertainSince=-1;nextRepair=0;hiddenByUs=false;return lastAttached=true;}
    if(code=="child_hidden"){
      // Show is tried at most once per 3 seconds, and success is confirmed by inspecting again.
      if(now<nextRepair)return lastAttached=false;nextRepair=now+3000;
      show();snap=inspect();snap.code=PondDesktopHost.ClassifyRuntime(snap);
      if(snap.code=="healthy"){uncertainSince=-1;nextRepair=0;hiddenByUs=false;return lastAttached=true;}
      return lastAttached=false;
    }
    // An unsafe layer is hidden at once, before the grace period.
    if(snap.unsafeLayer&&!hiddenByUs){hide();hiddenByUs=true;lastAttached=false;}
    if(uncertainSince<0)uncertainSince=now;
    // While the layer is safe, the first 2 seconds of a problem keep the previous answer, so brief
    // glitches do not flip the state.
    if(!snap.unsafeLayer&&now-uncertainSince<2000)return lastAttached;
    // These states are reported as detached without trying a repair.
    if(snap.foregroundApp||!snap.monitorPresent||code=="shell_temporarily_hidden"||code=="icons_temporarily_unavailable"||code=="child_missing")return lastAttached=false;
    if(now<nextRepair)return lastAttached=false;nextRepair=now+5000;
    repair();
    snap=inspect();snap.code=PondDesktopHost.ClassifyRuntime(snap);
    // A repair that leaves the child hidden gets one show attempt before the result is judged.
    if(snap.code=="child_hidden"){show();snap=inspect();snap.code=PondDesktopHost.ClassifyRuntime(snap);}
    if(snap.code=="healthy"){uncertainSince=-1;nextRepair=0;hiddenByUs=false;return lastAttached=true;}
    if(snap.unsafeLayer&&!hiddenByUs){hide();hiddenByUs=true;}
    return lastAttached=false;
  }
}

public sealed class PondRecoveryMonitor{
  long retryAt=-1;int failures;
  /// <summary>
  /// The happy path requires safe and visible to both hold after any show attempt. A failed show
  /// hides and returns without touching the retry schedule.
  /// </summary>
  public bool Tick(Func<bool> safe,Func<bool> visible,Func<bool> show,Action hide,Func<bool> repair,long now){
    if(safe()){if(!visible()&&!show()){hide();return false;}if(safe()&&visible()){retryAt=-1;failures=0;return true;}}
    hide();
    // The first failure only schedules a retry 3 seconds later.
    if(retryAt<0){retryAt=now+3000;return false;}
    if(now<retryAt)return false;
    // Backoff doubles per failure with failures capped at 4: 6, 12 and 24 seconds, then 48 capped
    // to 30.
    failures=Math.Min(failures+1,4);retryAt=now+Math.Min(30000,3000*(1<<failures));
    if(!repair())return false;
    if(!safe()){hide();return false;}
    if(!visible()&&!show()){hide();return false;}
    // Safety and visibility are checked again after show, since either can change.
    if(!safe()||!visible()){hide();return false;}
    retryAt=-1;failures=0;return true;
  }
}
