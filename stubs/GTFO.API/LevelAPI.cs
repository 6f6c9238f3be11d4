// Stand-in for GTFO.API.LevelAPI: level life-cycle events; the host raises them.
namespace GTFO.API
{
    public static partial class LevelAPI
    {
        public static event Action OnBuildDone;
        public static event Action OnEnterLevel;
        public static event Action OnLevelCleanup;
        /// <summary>After each build batch of the level factory. The game passes LG_Factory.BatchName; the stand-in level has no such type, so the batch is its number.</summary>
        public static event Action<int> OnAfterBuildBatch;

        public static void RaiseAfterBuildBatch(int batch) => OnAfterBuildBatch?.Invoke(batch);
        public static void RaiseBuildDone() => OnBuildDone?.Invoke();
        public static void RaiseEnterLevel() => OnEnterLevel?.Invoke();
        public static void RaiseLevelCleanup() => OnLevelCleanup?.Invoke();
    }
}
