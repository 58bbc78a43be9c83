/*
 * Bridges .NET tasks to macOS Objective-C APIs that report through completion blocks. Callers send
 * messages through the typed objc_msgSend imports. The async helpers build a block literal whose
 * context word holds a GCHandle to a managed finish delegate, and the native callback frees that
 * handle and completes a TaskCompletionSource. CompleteInTimeAsync bounds such a task by a
 * deadline, and RequireOwnApplication turns a zero handle into CaptureExclusionException.
 */
using System.Runtime.InteropServices;

namespace LansaLin.Broadcast.Region;

internal static class CaptureRequest
{
    /// <summary>
    /// Returns the work's result, or runs onTimeout and returns null if the deadline passes first.
    /// A fault in work before the deadline propagates to the caller, and the class constraint lets
    /// callers test for null as the timeout result.
    /// </summary>
    internal static async Task<T> CompleteInTimeAsync<T>(Task<T> work, TimeSpan deadline, Action onTimeout)
        where T : class
    {
        try
        {
            return await work.WaitAsync(deadline);
        }
        catch (TimeoutException)
        {
            onTimeout();
            // The late work is not awaited, so the deadline bounds the wait; its failure is still
            // observed, so its exception is never left unobserved.
            _ = work.ContinueWith(late => late.Exception, TaskContinuationOptions.OnlyOnFaulted);
            return null!;
        }
    }

    /// <summary>
    /// A zero handle raises CaptureExclusionException; any other value passes through unchanged.
    /// </summary>
    internal static nint RequireOwnApplication(nint app)
    {
        if (app == nint.Zero)
            throw new CaptureExclusionException();
        return app;
    }
}

internal sealed class CaptureExclusionException() : InvalidOperationException("영역 선택 앱을 캡처에서 제외할 수 없습니다. 앱 창을 표시한 상태에서 다시 시도하세요.");

internal static partial class ObjectiveC
{
    private const string ObjC = "/usr/lib/libobjc.A.dylib";
    private const string SystemLib = "/usr/lib/libSystem.B.dylib";
    /// <summary>
    /// Address of the block runtime's stack-block class, used as the isa of each literal before it
    /// is copied to the heap.
    /// </summary>
    private static readonly nint StackBlock = NativeLibrary.GetExport(NativeLibrary.Load(SystemLib), "_NSConcreteStackBlock");
    private static readonly nint Descriptor = AllocateDescriptor();
    /// <summary>
    /// Held in static fields so the delegates behind the native function pointers stay reachable
    /// for as long as blocks may call them.
    /// </summary>
    private static readonly Callback Invoke = Complete;
    private static readonly StatusCallback InvokeStatus = CompleteStatus;

    [LibraryImport(ObjC, StringMarshalling = StringMarshalling.Utf8)]
    private static partial nint objc_getClass(string name);
    [LibraryImport(ObjC, StringMarshalling = StringMarshalling.Utf8)]
    private static partial nint sel_registerName(string name);
    [LibraryImport(ObjC)]
    private static partial nint objc_autoreleasePoolPush();
    [LibraryImport(ObjC)]
    private static partial void objc_autoreleasePoolPop(nint pool);
    [LibraryImport(SystemLib)]
    private static partial nint _Block_copy(nint block);
    [LibraryImport(SystemLib)]
    private static partial void _Block_release(nint block);
    /// <summary>
    /// objc_msgSend does no type checking, so callers must pick the import whose signature matches
    /// the selector they send.
    /// </summary>
    [LibraryImport(ObjC, EntryPoint = "objc_msgSend")]
    internal static partial nint Send(nint item, nint selector);
    [LibraryImport(ObjC, EntryPoint = "objc_msgSend")]
    internal static partial nint At(nint item, nint selector, nuint index);
    [LibraryImport(ObjC, EntryPoint = "objc_msgSend")]
    internal static partial uint UInt32(nint item, nint selector);
    [LibraryImport(ObjC, EntryPoint = "objc_msgSend")]
    internal static partial void SetSize(nint item, nint selector, nuint size);
    [LibraryImport(ObjC, EntryPoint = "objc_msgSend")]
    internal static partial nint InitFilter(nint item, nint selector, nint display, nint exclusions, nint windows);
    [LibraryImport(ObjC, EntryPoint = "objc_msgSend")]
    internal static partial void RequestContent(nint item, nint selector, byte desktop, byte onScreen, nint block);
    [LibraryImport(ObjC, EntryPoint = "objc_msgSend")]
    internal static partial void Screenshot(nint item, nint selector, nint filter, nint config, nint block);

    /// <summary>
    /// The first word stays zero and the second holds sizeof(Block), the length _Block_copy copies,
    /// so Context reaches the heap copy.
    /// </summary>
    private static unsafe nint AllocateDescriptor()
    {
        ulong* value = (ulong*)NativeMemory.AllocZeroed(2, sizeof(ulong));
        value[1] = (ulong)sizeof(Block);
        return (nint)value;
    }

    /// <summary>
    /// Dispose pops the pool pushed here, so the result should be disposed once, on the same
    /// thread, in nesting order.
    /// </summary>
    internal static IDisposable Pool()
    {
        return new AutoReleasePool(objc_autoreleasePoolPush());
    }
    internal static nint Class(string name)
    {
        nint value = objc_getClass(name);
        if (value == nint.Zero) throw new PlatformNotSupportedException(name);
        return value;
    }
    internal static nint Selector(string name)
    {
        return sel_registerName(name);
    }
    internal static nint New(string name)
    {
        return Send(Class(name), Selector("new"));
    }
    internal static void Release(nint item)
    {
        // Zero is ignored, so cleanup paths can release handles that were never set.
        if (item != nint.Zero) Send(item, Selector("release"));
    }

    /// <summary>
    /// Native code reporting an error or a zero value faults the task with
    /// InvalidOperationException; otherwise read converts the value, and an exception from read
    /// also faults it. RunContinuationsAsynchronously keeps awaiting code off the native callback
    /// thread.
    /// </summary>
    internal static Task<T> CallAsync<T>(Action<nint> call, Func<nint, T> read)
    {
        var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        return CallBlockAsync(call, result, (value, error) =>
        {
            try
            {
                if (error != nint.Zero || value == nint.Zero)
                    throw new InvalidOperationException("macOS에서 화면 캡처를 완료하지 못했습니다.");
                result.TrySetResult(read(value));
            }
            catch (Exception exception) { result.TrySetException(exception); }
        }, Marshal.GetFunctionPointerForDelegate(Invoke));
    }

    /// <summary>
    /// Completes with true when the block reports no error, and faults with IOException otherwise.
    /// </summary>
    internal static Task CallStatusAsync(Action<nint> call)
    {
        var result = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        return CallBlockAsync(call, result, (_, error) =>
        {
            if (error == nint.Zero) result.TrySetResult(true);
            else result.TrySetException(new IOException("macOS 화면 스트림 요청을 완료하지 못했습니다."));
        }, Marshal.GetFunctionPointerForDelegate(InvokeStatus));
    }

    private static unsafe Task<T> CallBlockAsync<T>(
        Action<nint> call, TaskCompletionSource<T> result, Action<nint, nint> finish, nint invoke)
    {
        // The handle keeps finish alive and gives native code an integer to find it; Complete
        // frees it, and this method frees it only when the block never reaches native code.
        var handle = GCHandle.Alloc(finish);
        var definition = new Block {
            Isa = StackBlock,
            Flags = 1 << 29,
            Invoke = invoke,
            Descriptor = Descriptor,
            Context = GCHandle.ToIntPtr(handle),
        };
        // The stack literal dies with this frame, so only the heap copy is passed to call.
        nint block = _Block_copy((nint)(&definition));
        if (block == nint.Zero)
        {
            handle.Free();
            throw new OutOfMemoryException();
        }
        try { call(block); }
        catch { handle.Free(); throw; }
        finally { _Block_release(block); }
        return result.Task;
    }

    /// <summary>
    /// Native code passes the block itself as the first argument, which is how Complete finds the
    /// context word.
    /// </summary>
    private static unsafe void Complete(nint block, nint result, nint error)
    {
        // The block runs once, so the handle that carried finish is freed before finish runs.
        var handle = GCHandle.FromIntPtr(((Block*)block)->Context);
        var finish = (Action<nint, nint>)handle.Target!;
        handle.Free();
        finish(result, error);
    }

    private static void CompleteStatus(nint block, nint error)
    {
        Complete(block, nint.Zero, error);
    }

    /// <summary>
    /// Field order follows the block literal layout the runtime reads, with the managed Context
    /// word after the descriptor.
    /// </summary>
    private struct Block
    {
        public nint Isa;
        public int Flags;
        public int Reserved;
        public nint Invoke;
        public nint Descriptor;
        public nint Context;
    }

    private sealed class AutoReleasePool(nint pool) : IDisposable
    {
        public void Dispose() => objc_autoreleasePoolPop(pool);
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void Callback(nint block, nint result, nint error);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void StatusCallback(nint block, nint error);
}
