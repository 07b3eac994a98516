// Stand-in for the Entitas library (ISystem and its kinds, Systems): runs child systems in the order they were added.
using System.Collections.Generic;

namespace Entitas
{
    public interface ISystem
    {
    }

    public interface IInitializeSystem : ISystem
    {
        void Initialize();
    }

    public interface IExecuteSystem : ISystem
    {
        void Execute();
    }

    public interface ICleanupSystem : ISystem
    {
        void Cleanup();
    }

    public interface ITearDownSystem : ISystem
    {
        void TearDown();
    }

    /// <summary>
    /// Unlike the Entitas Systems, this class has no methods to activate, deactivate or clear
    /// reactive systems.
    /// </summary>
    public class Systems : IInitializeSystem, IExecuteSystem, ICleanupSystem, ITearDownSystem
    {
        private readonly List<IInitializeSystem> _initialize = new List<IInitializeSystem>();
        private readonly List<IExecuteSystem> _execute = new List<IExecuteSystem>();
        private readonly List<ICleanupSystem> _cleanup = new List<ICleanupSystem>();
        private readonly List<ITearDownSystem> _tearDown = new List<ITearDownSystem>();

        public virtual Systems Add(ISystem system)
        {
            if (system is IInitializeSystem initialize) _initialize.Add(initialize);
            if (system is IExecuteSystem execute) _execute.Add(execute);
            if (system is ICleanupSystem cleanup) _cleanup.Add(cleanup);
            if (system is ITearDownSystem tearDown) _tearDown.Add(tearDown);
            return this;
        }

        public virtual void Initialize()
        {
            foreach (var system in _initialize) system.Initialize();
        }

        public virtual void Execute()
        {
            foreach (var system in _execute) system.Execute();
        }

        public virtual void Cleanup()
        {
            foreach (var system in _cleanup) system.Cleanup();
        }

        public virtual void TearDown()
        {
            foreach (var system in _tearDown) system.TearDown();
        }
    }
}
