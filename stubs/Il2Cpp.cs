// Stand-in for the Il2Cpp interop layer (Il2CppInterop.Runtime, Il2CppSystem): the base of every
// game-side object, with its native pointer and checked casts, and the game-side Action and List.
// Here every object is a managed one; the pointer is a number unique to each.
namespace Il2CppInterop.Runtime
{
    public class Il2CppObjectBase
    {
        private static long _nextPointer;

        public nint Pointer { get; } = (nint)Interlocked.Increment(ref _nextPointer);

        /// <summary>This object as a T, or null when it is no T.</summary>
        public T? TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppSystem
{
    /// <summary>A game-side delegate: made from a managed one by a cast, combined with +=.</summary>
    public sealed class Action
    {
        private readonly System.Action _body;

        private Action(System.Action body) => _body = body;

        public static explicit operator Action(System.Action body) => new(body);

        public static Action operator +(Action? left, Action right) =>
            left == null ? right : new Action(left._body + right._body);

        public void Invoke() => _body();
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T>
    {
    }
}
