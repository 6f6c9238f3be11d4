// Stand-in for BepInEx.Unity.IL2CPP.Utils: coroutine helpers for IL2CPP MonoBehaviours.
using UnityEngine;

namespace BepInEx.Unity.IL2CPP.Utils
{
    public static partial class MonoBehaviourExtensions
    {
        public static Coroutine StartCoroutine(this MonoBehaviour self, System.Collections.IEnumerator coroutine)
            => self.StartCoroutine(Collections.CollectionExtensions.WrapToIl2Cpp(coroutine));
    }
}

namespace BepInEx.Unity.IL2CPP.Utils.Collections
{
    public static partial class CollectionExtensions
    {
        /// <summary>
        /// Real BepInEx first wraps the enumerator in an Il2CppManagedEnumerator.
        /// </summary>
        public static Il2CppSystem.Collections.IEnumerator WrapToIl2Cpp(this System.Collections.IEnumerator self) => new(self);
    }
}
