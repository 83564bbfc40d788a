// Stand-in for Cysharp.Threading.Tasks (UniTask, not the real library): the plug-in only imports the
// namespace; UniTask is a plain, already-completed task for game methods that return one.
namespace Cysharp.Threading.Tasks
{
    public readonly struct UniTask
    {
        public static UniTask CompletedTask => default;
    }
}
