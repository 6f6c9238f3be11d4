/*
 * Samples native call stacks of the main thread and its busiest other threads for a set number of
 * seconds, then writes raw addresses to a text file under the BepInEx root. MainTick must run on
 * the main thread before Start, because its first call records that thread's id and stack limits;
 * each later call advances the frame counter stamped on samples. Start runs Run on a background
 * thread, which ranks threads by CPU use, suspends and unwinds each target through Walk into one
 * native buffer, then writes thread, module, JIT-map and sample records. Progress is reported
 * through the shared Status string.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using BepInEx;

// 설명: 정해진 초 동안 메인 스레드와 CPU 를 가장 많이 쓰는 스레드들의 네이티브 콜스택을 파일로 샘플링한다.
//       메인 스레드는 매 프레임 MainTick 을 불러 프레임 카운터를 올린다. 샘플러 스레드는 고우선순위로 돈다.
//       어드레스만 적는다. 심볼화는 PC에서 windbg·ntsd 로 한다.
namespace WorldEventAnimControl;

internal static class StackProf
{
    /// <summary>
    /// Byte offsets into the x64 CONTEXT record: its total size, ContextFlags, Rsp and Rip. Walk
    /// reads Rsp and Rip, and rewrites them in place as it unwinds.
    /// </summary>
    private const int CTX_SIZE = 0x4D0; private const int CTX_FLAGS = 48; private const int CTX_RSP = 152; private const int CTX_RIP = 248;
    private const uint CTX_CONTROL_INTEGER = 0x100003;

    // --- JIT 맵: 리버스 할 때 제대로 된 함수 단위로 묶어 볼 수 있게 하기 위한 것 (MethodLoadVerbose 이벤트 수집)
    private sealed class JitListener : System.Diagnostics.Tracing.EventListener
    {
        protected override void OnEventSourceCreated(System.Diagnostics.Tracing.EventSource src)
        {
            // Turns on verbose runtime events for the keyword mask shown, so method-load events
            // reach OnEventWritten. Failures are swallowed, so profiling still works without a JIT
            // map.
            try { if (src.Name == "Microsoft-Windows-DotNETRuntime") EnableEvents(src, System.Diagnostics.Tracing.EventLevel.Verbose, (System.Diagnostics.Tracing.EventKeywords)0x10); } catch { }
        }
        protected override void OnEventWritten(System.Diagnostics.Tracing.EventWrittenEventArgs e)
        {
            try
            {
                // Anything but MethodLoadVerbose is dropped. Payload fields are matched by name,
                // so their order does not matter.
                if (e.EventName == null || !e.EventName.StartsWith("MethodLoadVerbose")) return;
                var names = e.PayloadNames; var vals = e.Payload;
                if (names == null || vals == null) return;
                ulong addr = 0; uint size = 0; string ns = ""; string nm = "";
                for (int i = 0; i < names.Count; i++)
                {
                    switch (names[i])
                    {
                        case "MethodStartAddress": addr = Convert.ToUInt64(vals[i]); break;
                        case "MethodSize": size = Convert.ToUInt32(vals[i]); break;
                        case "MethodNamespace": ns = vals[i] as string ?? ""; break;
                        case "MethodName": nm = vals[i] as string ?? ""; break;
                    }
                }
                // A method without a start address cannot be placed, so it is not kept. Namespace
                // "Game.Foo" with name "Tick" is stored as "Game.Foo::Tick".
                if (addr == 0) return;
                string name = ns.Length > 0 ? ns + "::" + nm : nm;
                // The lock is needed because Run enumerates s_jit on the sampler thread while
                // events may still arrive.
                lock (s_jit) s_jit.Add((addr, size, name));
            }
            catch { }
        }
    }
    private static JitListener? s_listener;
    /// <summary>
    /// Start address, code size and name of each jitted method, written out as J lines; entries are
    /// only ever added.
    /// </summary>
    private static readonly List<(ulong addr, uint size, string name)> s_jit = new();
    public static void EnableJitMap()
    {
        // Only one listener is created; constructing it is enough to hook the runtime event
        // source.
        if (s_listener != null) return;
        try { s_listener = new JitListener(); }
        catch (Exception e) { EntryPoint.L.LogWarning("STACKPROF JIT 목록 수집 실패: " + e.Message); }
    }

    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [DllImport("kernel32.dll")] private static extern IntPtr OpenThread(uint access, int inherit, uint tid);
    [DllImport("kernel32.dll")] private static extern int CloseHandle(IntPtr h);
    [DllImport("kernel32.dll")] private static extern unsafe void GetCurrentThreadStackLimits(ulong* low, ulong* high);
    [DllImport("kernel32.dll")] private static extern unsafe void RtlCaptureContext(byte* ctx);
    [DllImport("kernel32.dll")] private static extern unsafe int GetThreadTimes(IntPtr h, long* creation, long* exit, long* kernel, long* user);
    [DllImport("kernel32.dll")] private static unsafe extern int GetThreadDescription(IntPtr h, IntPtr* desc);
    [DllImport("kernel32.dll")] private static extern IntPtr LocalFree(IntPtr p);
    [DllImport("ntdll.dll")] private static unsafe extern int NtQueryInformationThread(IntPtr h, int cls, void* info, int len, int* ret);
    [DllImport("winmm.dll")] private static extern uint timeBeginPeriod(uint ms);
    [DllImport("winmm.dll")] private static extern uint timeEndPeriod(uint ms);

    /// <summary>
    /// These calls skip the runtime's GC transition, keeping per-call cost low while a target
    /// thread sits suspended.
    /// </summary>
    [DllImport("kernel32.dll"), SuppressGCTransition] private static extern uint SuspendThread(IntPtr h);
    [DllImport("kernel32.dll"), SuppressGCTransition] private static extern uint ResumeThread(IntPtr h);
    [DllImport("kernel32.dll"), SuppressGCTransition] private static unsafe extern int GetThreadContext(IntPtr h, byte* ctx);
    [DllImport("kernel32.dll"), SuppressGCTransition] private static unsafe extern void* RtlLookupFunctionEntry(ulong pc, ulong* imageBase, void* history);
    [DllImport("kernel32.dll"), SuppressGCTransition] private static unsafe extern void* RtlVirtualUnwind(uint type, ulong imageBase, ulong pc, void* fe, byte* ctx, void** handlerData, ulong* establisher, void* ctxPointers);

    private static ulong s_mainLo, s_mainHi; private static uint s_mainTid;
    private static volatile int s_frame;     // MainTick 마다 올림. 샘플 프레임 번호는 이 값
    private static volatile bool s_running;
    private static string s_status = "idle";

    private struct Target
    {
        public uint Tid;
        public IntPtr H;
        public ulong Lo;
        public ulong Hi;
        public string Name;
    }

    public static string Status => s_status;

    public static unsafe void MainTick()
    {
        // Runs every frame on the main thread. Only the first call captures the thread id and
        // stack limits, since s_mainTid stays nonzero afterwards.
        s_frame++;
        if (s_mainTid == 0)
        {
            s_mainTid = GetCurrentThreadId();
            ulong lo, hi;
            GetCurrentThreadStackLimits(&lo, &hi);
            s_mainLo = lo;
            s_mainHi = hi;
        }
    }

    private static unsafe string ThreadName(IntPtr h)
    {
        try
        {
            IntPtr desc;
            // The description buffer is copied to a managed string and then released with
            // LocalFree. Any failure yields an empty name.
            if (GetThreadDescription(h, &desc) >= 0 && desc != IntPtr.Zero)
            {
                string name = Marshal.PtrToStringUni(desc) ?? "";
                LocalFree(desc);
                return name;
            }
        }
        catch { }
        return "";
    }

    private static unsafe long CpuTicks(IntPtr h)
    {
        long creation, exit, kernel, user;
        // Returns kernel plus user time in 100 ns units. A failed query returns -1, so callers can
        // skip the delta.
        if (GetThreadTimes(h, &creation, &exit, &kernel, &user) == 0) return -1;
        return kernel + user;
    }

    // TEB 에서 스택 범위를 읽는다 (StackBase, DeallocationStack, 없으면 StackLimit)
    private static unsafe bool StackBounds(IntPtr h, out ulong lo, out ulong hi)
    {
        lo = 0; hi = 0;
        byte* info = stackalloc byte[48];
        int ret;
        // Reads the TEB address from the returned block. Any failure makes the thread ineligible
        // as a target.
        if (NtQueryInformationThread(h, 0, info, 48, &ret) != 0) return false;
        ulong teb = *(ulong*)(info + 8);
        if (teb == 0) return false;
        hi = *(ulong*)(teb + 8);
        lo = *(ulong*)(teb + 0x1478);
        if (lo == 0) lo = *(ulong*)(teb + 16);
        // Empty or inverted bounds are rejected, because Walk relies on lo < hi to stop unwinding.
        return hi > lo;
    }

    public static string Start(string tag, float seconds, int extra)
    {
        // Only one run can happen at a time. s_running is cleared in the worker's finally block
        // even after an exception, which becomes a FAILED status.
        if (s_running) return "already running";
        if (s_mainTid == 0) return "main thread not known yet";
        s_running = true;
        s_status = "starting";
        new Thread(() =>
        {
            try { Run(tag, seconds, extra); }
            catch (Exception e) { s_status = "FAILED " + e.Message; }
            finally { s_running = false; }
        })
        { IsBackground = true, Priority = ThreadPriority.Highest, Name = "BridetiaStackProf" }.Start();
        return $"started '{tag}' for {seconds:0.#} s (+{extra} other threads)";
    }

    private static unsafe void Run(string tag, float seconds, int extra)
    {
        uint self = GetCurrentThreadId();
        var opened = new List<(uint tid, IntPtr h, long cpu, string name)>();
        foreach (ProcessThread pt in Process.GetCurrentProcess().Threads)
        {
            // Every thread except the sampler itself is opened. Threads that refuse a handle are
            // skipped, and each opened thread records its starting CPU time and name.
            uint tid = (uint)pt.Id;
            if (tid == self) continue;
            // THREAD_SUSPEND_RESUME | THREAD_GET_CONTEXT | THREAD_QUERY_INFORMATION
            IntPtr h = OpenThread(0x4A, 0, tid);
            if (h == IntPtr.Zero) continue;
            opened.Add((tid, h, CpuTicks(h), ThreadName(h)));
        }

        // CPU gained over this 400 ms window ranks the threads; a failed reading counts as 0. For
        // example, a gain of 1,200,000 ticks is 120 ms of CPU.
        Thread.Sleep(400);
        var busy = new List<(uint tid, IntPtr h, long cpu, string name)>();
        foreach (var t in opened)
        {
            long now = CpuTicks(t.h);
            busy.Add((t.tid, t.h, now >= 0 && t.cpu >= 0 ? now - t.cpu : 0, t.name));
        }
        busy.Sort((x, y) => y.cpu.CompareTo(x.cpu));

        var targets = new List<Target>();
        // The main thread is added first, so it is target 0 whenever it was opened. It uses the
        // limits captured by MainTick rather than the TEB.
        foreach (var t in busy)
            if (t.tid == s_mainTid)
                targets.Add(new Target { Tid = t.tid, H = t.h, Lo = s_mainLo, Hi = s_mainHi, Name = "MAIN " + t.name });
        foreach (var t in busy)
        {
            // Fills up to 1 + extra targets from the busiest threads, skipping those with
            // unreadable stack bounds. With extra = 2, at most three threads are sampled.
            if (targets.Count >= 1 + extra) break;
            if (t.tid != s_mainTid && StackBounds(t.h, out ulong lo, out ulong hi))
                targets.Add(new Target { Tid = t.tid, H = t.h, Lo = lo, Hi = hi, Name = t.name });
        }
        if (targets.Count == 0)
        {
            s_status = "FAILED main thread handle";
            return;
        }

        int cap = 6_000_000;
        // Room for 6,000,000 64-bit slots (48 MB). Each sample takes a header slot, a timestamp
        // slot and up to 96 addresses.
        ulong* buf = (ulong*)NativeMemory.Alloc((nuint)cap, 8);
        byte* ctx = (byte*)NativeMemory.AlignedAlloc(1296, 16);
        for (int i = 0; i < CTX_SIZE; i++) ctx[i] = 0;

        // 샘플링 전에 네이티브 호출 경로를 한 번씩 데워 둔다
        ulong selfLo, selfHi;
        GetCurrentThreadStackLimits(&selfLo, &selfHi);
        // The native calls and Walk each run before timing starts, so their first-call cost falls
        // outside the window. A zero handle makes Walk capture the sampler's own context.
        SuspendThread(IntPtr.Zero);
        ResumeThread(IntPtr.Zero);
        GetThreadContext(IntPtr.Zero, ctx);
        for (int i = 0; i < 3; i++) Walk(IntPtr.Zero, ctx, buf, 96, selfLo, selfHi);

        long freq = Stopwatch.Frequency;
        long t0 = Stopwatch.GetTimestamp();
        // For example, 5 seconds at a frequency of 10,000,000 ends 50,000,000 ticks after t0.
        long end = t0 + (long)(seconds * freq);
        int used = 0;
        int samples = 0;
        var cpuStart = new long[busy.Count];
        for (int i = 0; i < busy.Count; i++) cpuStart[i] = CpuTicks(busy[i].h);
        int frame0 = s_frame;

        // Sets a 1 ms timer resolution so that Sleep(1) between rounds lasts close to 1 ms;
        // timeEndPeriod below undoes it.
        timeBeginPeriod(1);
        s_status = "sampling";
        // Stops at the deadline, or when another full round might not fit: a sample needs at most
        // 98 slots, and 99 per target leaves margin. With 3 targets, sampling continues while used
        // + 297 < cap.
        while (Stopwatch.GetTimestamp() < end && used + 99 * targets.Count < cap)
        {
            for (int ti = 0; ti < targets.Count; ti++)
            {
                Target tg = targets[ti];
                long ts = Stopwatch.GetTimestamp();
                int frame = s_frame;
                int walked = Walk(tg.H, ctx, buf + used + 2, 96, tg.Lo, tg.Hi);
                // Packs the address count into bits 0-15, the target index into bits 16-31 and the
                // frame into bits 32-63. For example, 12 addresses on target 1 in frame 500 gives
                // 12 | 1<<16 | 500<<32.
                buf[used] = (uint)walked | ((ulong)(uint)ti << 16) | ((ulong)(uint)frame << 32);
                buf[used + 1] = (ulong)(ts - t0);
                used += 2 + walked;
                samples++;
            }
            Thread.Sleep(1);
        }
        timeEndPeriod(1);

        long t1 = Stopwatch.GetTimestamp();
        int frames = s_frame - frame0;
        double secs = (double)(t1 - t0) / freq;
        s_status = "writing";
        string path = Path.Combine(Paths.BepInExRootPath, "prof_" + tag + ".txt");
        // Sections are written in order: H header, T per-thread CPU, G target index to thread id,
        // M modules, J jitted methods and S samples.
        using (var w = new StreamWriter(path, false, new UTF8Encoding(false), 1 << 20))
        {
            w.WriteLine($"H tag={tag} seconds={secs:0.###} frames={frames} samples={samples} freq={freq} targets={targets.Count}");
            for (int i = 0; i < busy.Count; i++)
            {
                long now = CpuTicks(busy[i].h);
                // Converts 100 ns ticks to milliseconds, so 25,000,000 ticks is 2500 ms; a failed
                // reading prints -1. Threads under 1 ms are omitted, except the main thread.
                double ms = now >= 0 && cpuStart[i] >= 0 ? (now - cpuStart[i]) / 10000d : -1d;
                if (ms >= 1d || busy[i].tid == s_mainTid)
                    w.WriteLine($"T {busy[i].tid} {ms:0.#} {(busy[i].tid == s_mainTid ? "MAIN " : "")}{busy[i].name}");
            }
            for (int i = 0; i < targets.Count; i++)
                w.WriteLine($"G {i} {targets[i].Tid} {targets[i].Name}");
            foreach (ProcessModule m in Process.GetCurrentProcess().Modules)
            {
                string file = "";
                try { file = m.FileName ?? ""; } catch { }
                w.WriteLine($"M {(ulong)m.BaseAddress.ToInt64():X} {m.ModuleMemorySize:X} {m.ModuleName}\t{file}");
            }
            lock (s_jit)
            {
                foreach (var j in s_jit)
                    w.WriteLine($"J {j.addr:X} {j.size:X} {j.name}");
            }
            var sb = new StringBuilder(2048);
            int pos = 0;
            // Replays the buffer, stepping 2 + count per record exactly as sampling wrote it.
            while (pos < used)
            {
                ulong head = buf[pos];
                int count = (int)(head & 0xFFFF);
                int ti = (int)((head >> 16) & 0xFFFF);
                uint frame = (uint)(head >> 32);
                sb.Clear();
                sb.Append("S ").Append(ti).Append(' ').Append(frame).Append(' ').Append(buf[pos + 1]);
                for (int k = 0; k < count; k++)
                    sb.Append(' ').Append(buf[pos + 2 + k].ToString("X"));
                w.WriteLine(sb.ToString());
                pos += 2 + count;
            }
        }

        // Closes the handle of every opened thread, including threads that were never sampled.
        foreach (var t in opened) CloseHandle(t.h);
        NativeMemory.Free(buf);
        NativeMemory.AlignedFree(ctx);
        // Dividing by at least 1 avoids a division by zero when no MainTick calls happened.
        s_status = $"done '{tag}': {samples} samples of {targets.Count} threads, {frames} frames in {secs:0.#} s ({secs * 1000d / Math.Max(1, frames):0.00} ms / frame) -> {path}";
        EntryPoint.L.LogInfo("STACKPROF " + s_status);
    }

    /// <summary>
    /// AggressiveOptimization compiles Walk fully optimized on first use, and the warm-up calls in
    /// Run cover that compilation.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.AggressiveOptimization)]
    private static unsafe int Walk(IntPtr h, byte* ctx, ulong* dst, int max, ulong lo, ulong hi)
    {
        int n = 0;
        bool ok;
        if (h == IntPtr.Zero)
        {
            RtlCaptureContext(ctx);
            ok = true;
        }
        else
        {
            // A failed suspend returns no frames and skips ResumeThread. Otherwise the flags
            // request only control and integer registers.
            if (SuspendThread(h) == uint.MaxValue) return 0;
            *(int*)(ctx + CTX_FLAGS) = (int)CTX_CONTROL_INTEGER;
            ok = GetThreadContext(h, ctx) != 0;
        }
        if (ok)
        {
            while (n < max)
            {
                ulong pc = *(ulong*)(ctx + CTX_RIP);
                ulong sp = *(ulong*)(ctx + CTX_RSP);
                // Each program counter is stored before the stack check, so the frame whose sp
                // leaves lo..hi still appears as the last address.
                if (pc == 0) break;
                dst[n++] = pc;
                if (sp < lo || sp + 16 >= hi) break;
                ulong imageBase;
                // Functions with unwind data go through RtlVirtualUnwind, which rewrites Rip and
                // Rsp in ctx to the caller's values. Functions without unwind data are treated as
                // leaves.
                void* fe = RtlLookupFunctionEntry(pc, &imageBase, null);
                if (fe == null)
                {
                    // 리프 함수: 첫 프레임에서만 리턴 어드레스를 스택에서 꺼낸다
                    if (n > 1) break;
                    *(ulong*)(ctx + CTX_RIP) = *(ulong*)sp;
                    *(ulong*)(ctx + CTX_RSP) = sp + 8;
                }
                else
                {
                    void* handlerData;
                    ulong establisher;
                    RtlVirtualUnwind(0, imageBase, pc, fe, ctx, &handlerData, &establisher, null);
                }
            }
        }
        // The target is resumed only after the whole walk, so it stays frozen while its stack
        // memory is read.
        if (h != IntPtr.Zero) ResumeThread(h);
        return n;
    }
}
