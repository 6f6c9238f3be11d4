/*
 * Writes a one-time log of the shader, render queue, keywords and any present color properties of
 * every material on a renderer. After the first call with a non-null renderer, later calls return
 * at once for the rest of the process.
 */
using ExtraObjectiveSetup.Utils;
using UnityEngine;

namespace CheckpointSensorVisual
{
    /// <summary>
    /// 진단(Debug.DumpHierarchy): 원판 렌더러의 재질을 한 번만 덤프한다 (셰이더, 키워드, 색 속성).
    /// </summary>
    internal static class MaterialProbe
    {
        /// <summary>
        /// Each of these is printed only when the material has it, so materials list just the color
        /// properties they carry.
        /// </summary>
        private static readonly string[] COLOR_PROPS = { "_Color", "_ColorA", "_ColorB", "_EmissionColor", "_TintColor" };

        private static bool s_dumped;

        internal static void DumpOnce(Renderer renderer)
        {
            if (s_dumped || renderer == null)
            {
                return;
            }

            // The flag is set before the text is built, so the dump is never retried, even if
            // building it throws.
            s_dumped = true;
            var sb = new System.Text.StringBuilder($"CheckpointSensorVisual: materials of '{renderer.name}'\n");
            foreach (var mat in renderer.sharedMaterials)
            {
                if (mat == null)
                {
                    sb.Append("  (none)\n");
                    continue;
                }

                sb.Append($"  {mat.name} shader={(mat.shader != null ? mat.shader.name : "-")} queue={mat.renderQueue} keywords=[{string.Join(" ", mat.shaderKeywords)}]");
                foreach (var p in COLOR_PROPS)
                {
                    if (mat.HasProperty(p))
                    {
                        sb.Append($" {p}={mat.GetColor(p)}");
                    }
                }

                sb.Append('\n');
            }

            EOSLogger.Log(sb.ToString().TrimEnd());
        }
    }
}
