namespace System.Diagnostics.CodeAnalysis
{
    [AttributeUsage(AttributeTargets.Constructor, Inherited = false)]
    public sealed class SetsRequiredMembersAttribute : Attribute
    {
    }
}

namespace System.Threading
{
    /// <summary>
    ///     A monitor-based lock with a disposable scope.
    /// </summary>
    public sealed class Lock
    {
        public Scope EnterScope()
        {
            Monitor.Enter(this);
            return new Scope(this);
        }

        public ref struct Scope
        {
            private readonly Lock _owner;

            internal Scope(Lock owner)
            {
                _owner = owner;
            }

            public void Dispose()
            {
                Monitor.Exit(_owner);
            }
        }
    }
}
