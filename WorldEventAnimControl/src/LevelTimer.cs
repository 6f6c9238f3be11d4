/*
 * Wraps actions so that each run is timed with a stopwatch and any exception is logged instead of
 * propagated. The wrapper appends the name and milliseconds to the enter list or the build list.
 * The Report methods log a summary of a list and then empty it.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Collections.Generic;

namespace WorldEventAnimControl;

// 레벨 만드는 비용을 우리 플러그인별로 잰다.
internal static class LevelTimer
{
    private static readonly List<(string, double)> s_enter = new();
    private static readonly List<(string, double)> s_build = new();

    internal static Action Wrap(string name, Action a, bool build = false)
    {
        return () =>
        {
            var sw = Stopwatch.StartNew();
            try { a(); }
            catch (Exception e) { EntryPoint.L.LogError($"{name} 실패: {e}"); }
            finally
            {
                // Runs in finally, so a failed action is still recorded with the time it took.
                sw.Stop();
                (build ? s_build : s_enter).Add((name, sw.Elapsed.TotalMilliseconds));
            }
        };
    }

    internal static void ReportEnter()
    {
        Report(s_enter, "레벨 진입 (엘리베이터가 멈춘 뒤 움직일 수 있을 때까지의 한 프레임)");
    }

    internal static void ReportBuild()
    {
        Report(s_build, "레벨 생성 끝 (Generating 마지막)");
    }

    private static void Report(List<(string, double)> list, string what)
    {
        try
        {
            if (list.Count == 0)
            {
                return;
            }
            double total = list.Sum(x => x.Item2);
            // Lists at most 15 entries, slowest first, and leaves out any under 1 ms; e.g. entries
            // A 12.3, B 3.0 and C 0.4 give "A 12, B 3".
            string top = string.Join(", ", list.OrderByDescending(x => x.Item2).Where(x => x.Item2 >= 1.0)
                .Take(15).Select(x => $"{x.Item1} {x.Item2:F0}"));
            EntryPoint.L.LogInfo($"LEVELTIME {what}: 우리 플러그인 {list.Count}개 처리 합계 {total:F0} ms | 오래 걸린 순 (ms): {top}");
        }
        catch (Exception e) { EntryPoint.L.LogWarning($"LEVELTIME: {e.Message}"); }
        finally { list.Clear(); }
    }
}
