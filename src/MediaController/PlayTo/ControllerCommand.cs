using System;
using System.Diagnostics;

namespace MediaController.PlayTo
{
    public interface IControllerCommand<T>
    {
        void Execute(T controller);
    }

    /// <summary>
    /// A command for a controller; Age counts from its construction.
    /// </summary>
    public abstract class ControllerCommand<T> : IControllerCommand<T>
    {
        private readonly Stopwatch age = Stopwatch.StartNew();

        public abstract void Execute(T controller);

        public abstract bool IsRemoveAll { get; }

        public TimeSpan Age
        {
            get { return age.Elapsed; }
        }
    }
}
