// Stand-in for the Cysharp UniTask members the renderer uses: an async void method builder
// (UniTaskVoid with Forget) and waiting for the end of the frame on a MonoBehaviour's coroutine.
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    /// <summary>A fire-and-forget async method; exceptions are logged.</summary>
    [AsyncMethodBuilder(typeof(AsyncUniTaskVoidMethodBuilder))]
    public readonly struct UniTaskVoid
    {
        public void Forget() { }
    }

    public struct AsyncUniTaskVoidMethodBuilder
    {
        public static AsyncUniTaskVoidMethodBuilder Create() => default;
        public UniTaskVoid Task => default;
        public void SetException(Exception exception)
        {
            if (exception is not OperationCanceledException) Debug.LogException(exception);
        }
        public void SetResult() { }
        public void SetStateMachine(IAsyncStateMachine stateMachine) { }
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            var box = (IAsyncStateMachine)stateMachine;
            awaiter.OnCompleted(box.MoveNext);
        }

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            var box = (IAsyncStateMachine)stateMachine;
            awaiter.UnsafeOnCompleted(box.MoveNext);
        }
    }

    public readonly struct UniTask
    {
        private readonly Task _task;

        private UniTask(Task task) { _task = task; }

        public TaskAwaiter GetAwaiter() => _task.GetAwaiter();

        /// <summary>
        /// Completes at the end of the current frame, through a coroutine on the runner; it is
        /// cancelled when the token is (as when the runner is destroyed).
        /// </summary>
        public static UniTask WaitForEndOfFrame(MonoBehaviour coroutineRunner, CancellationToken cancellationToken = default, bool cancelImmediately = false)
        {
            var source = new TaskCompletionSource(TaskCreationOptions.None);
            var registration = cancellationToken.Register(() => source.TrySetCanceled(cancellationToken));
            coroutineRunner.StartCoroutine(EndOfFrame(source, registration));
            return new UniTask(source.Task);
        }

        private static IEnumerator EndOfFrame(TaskCompletionSource source, CancellationTokenRegistration registration)
        {
            yield return new WaitForEndOfFrame();
            registration.Dispose();
            source.TrySetResult();
        }
    }
}
