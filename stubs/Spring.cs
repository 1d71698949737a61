// Stand-in for Spring.NET, which the NuGet registry here does not serve: only the context
// registry that FDRWatchDog asks for, holding the process's one, empty, application context.
using System;

namespace Spring.Objects.Factory
{
    public interface IObjectFactory
    {
    }
}

namespace Spring.Context
{
    public interface IApplicationContext : Spring.Objects.Factory.IObjectFactory
    {
    }
}

namespace Spring.Context.Support
{
    public static class ContextRegistry
    {
        private static readonly Lazy<IApplicationContext> m_context = new Lazy<IApplicationContext>(() => new ProcessContext());

        /// <summary>
        /// The process's one context, made on the first call.
        /// </summary>
        public static IApplicationContext GetContext()
        {
            return m_context.Value;
        }

        private class ProcessContext : IApplicationContext
        {
        }
    }
}
