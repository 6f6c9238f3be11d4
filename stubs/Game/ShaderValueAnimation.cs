// Stand-in for the game's ShaderValueAnimation namespace: an animator writing a vector value and settings to the materials of holders.
using UnityEngine;

namespace ShaderValueAnimation
{
    /// <summary>Something holding a material the animator writes to (the game's interface, a class under Il2CppInterop).</summary>
    public partial class ISVA_MaterialHolder : Il2CppSystem.Object
    {
        public ISVA_MaterialHolder() { }
        public ISVA_MaterialHolder(IntPtr p) : base(p) { }
        public Material m_material;
    }

    /// <summary>The shader properties an animator writes.</summary>
    public partial class ShaderValueAnimatorSetup : Il2CppSystem.Object
    {
        public string m_valueProperty = "_InnerGlowColor";
        public string m_settingsProperty = "_InnerGlowSettings";
    }

    /// <summary>Writes a value and settings vector to each holder's material; a transition ends at once (no animation clock runs here).</summary>
    public partial class ShaderValueAnimator : Il2CppSystem.Object
    {
        public ShaderValueAnimatorSetup m_setup;
        public ShaderValueAnimator(ShaderValueAnimatorSetup setup) { m_setup = setup; }

        public void ResetValues(Il2CppSystem.Collections.Generic.List<ISVA_MaterialHolder> holders, Vector4 value, Vector4 settings) => Write(holders, value, settings);

        public void SetTransition(Il2CppSystem.Collections.Generic.List<ISVA_MaterialHolder> holders, float duration, Vector4 value, Vector4 settings) => Write(holders, value, settings);

        private void Write(Il2CppSystem.Collections.Generic.List<ISVA_MaterialHolder> holders, Vector4 value, Vector4 settings)
        {
            if (holders == null) return;
            foreach (var h in holders)
            {
                var m = h?.m_material;
                if (m == null) continue;
                m.SetVector(m_setup.m_valueProperty, value);
                m.SetVector(m_setup.m_settingsProperty, settings);
            }
        }
    }
}
