// Stands in for Unity's AsyncOperation: a yield instruction that a coroutine waits on until isDone (set from any
// thread when the work has finished).
namespace UnityEngine;

public class AsyncOperation : YieldInstruction
{
    private volatile bool _done;
    public bool isDone { get => _done; internal set => _done = value; }
}
