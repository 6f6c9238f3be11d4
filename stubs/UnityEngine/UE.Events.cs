// Stand-in for UnityEngine.Events: the callback delegate type.
namespace UnityEngine.Events
{
    public delegate void UnityAction();
}
