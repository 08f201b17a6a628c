// Stand-in for the host program's framework libraries: its singletons and services, its delay
// helpers, its application constants and its message box.
using System;
using System.IO;
using System.Threading;

namespace Singleton
{
    /// <summary>
    /// One instance per type, made on first use; thread-safe.
    /// </summary>
    public static class NormalSingleton<T> where T : class, new()
    {
        private static readonly Lazy<T> instance = new Lazy<T>(() => new T());

        public static T Instance => instance.Value;
    }
}

namespace Nova.SampleFrameWork.Common
{
    /// <summary>
    /// The same instance as Singleton.NormalSingleton hands out for the type.
    /// </summary>
    public static class NormalSingleton<T> where T : class, new()
    {
        public static T Instance => Singleton.NormalSingleton<T>.Instance;
    }

    /// <summary>
    /// The base of the host program's services.
    /// </summary>
    public abstract class AbstractService<T> where T : class, new()
    {
        public static T Instance => NormalSingleton<T>.Instance;
    }
}

namespace Nova.SampleFrameWork.Utilities
{
    public static class ThreadNewUtils
    {
        public static void Delay(int milliseconds)
        {
            Thread.Sleep(milliseconds);
        }
    }

    public static class ThreadUtils
    {
        public static void Delay(int milliseconds)
        {
            Thread.Sleep(milliseconds);
        }
    }
}

namespace Nova.DMLayer.Common
{
    public static class ApplicationConstants
    {
        /// <summary>
        /// The folder that holds V3.txt and V4.txt: FormatBrush beside the running program.
        /// </summary>
        public static string FormatBrushFolderPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "FormatBrush");
    }
}

namespace Controls.MessageBox
{
    public enum NovaMessageBoxImage
    {
        Warning,
        Error,
        Errors,
    }

    public static class NovaMessageBox
    {
        /// <summary>
        /// There is no window here: the message goes to standard error as one line.
        /// </summary>
        public static void Show(string text, NovaMessageBoxImage image)
        {
            Console.Error.WriteLine($"{image}: {text}");
        }
    }
}
