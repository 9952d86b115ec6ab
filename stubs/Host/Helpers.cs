// Stand-in for the document-processing host's SDK (CECommon.Helpers): running a piece of work under a
// time and memory limit, hashing a file, and deep-copying an object.
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace CECommon.Helpers
{
    public static class TaskRunner
    {
        public static async Task RunWithMonitoringAsync(Func<CancellationToken, Task> work, TimeSpan timeout, long memoryLimit, int pollMilliseconds)
        {
            using var cts = new CancellationTokenSource();
            var watch = Stopwatch.StartNew();
            Task task = Task.Run(() => work(cts.Token));
            while (!task.IsCompleted)
            {
                await Task.WhenAny(task, Task.Delay(pollMilliseconds));
                if (task.IsCompleted)
                {
                    break;
                }
                if (watch.Elapsed > timeout)
                {
                    cts.Cancel();
                    throw new TimeoutException($"The work did not finish within {timeout.TotalSeconds} s.");
                }
                if (GC.GetTotalMemory(false) > memoryLimit)
                {
                    cts.Cancel();
                    throw new OutOfMemoryException($"The work used more than {memoryLimit} bytes.");
                }
            }
            await task;
        }
    }

    public static class HashHelper
    {
        public static string ComputeSha256String(string path)
        {
            using var stream = File.OpenRead(path);
            return Convert.ToHexStringLower(SHA256.HashData(stream));
        }
    }

    public static class ObjectCopier
    {
        public static T Clone<T>(T source)
        {
            return (T)Copy(source);
        }

        private static object Copy(object source)
        {
            if (source == null || source is string || source.GetType().IsValueType)
            {
                return source;
            }
            if (source is Array array)
            {
                var arrayCopy = (Array)array.Clone();
                for (int i = 0; i < array.Length; i++)
                {
                    arrayCopy.SetValue(Copy(array.GetValue(i)), i);
                }
                return arrayCopy;
            }
            object copy = RuntimeHelpers.GetUninitializedObject(source.GetType());
            for (Type type = source.GetType(); type != null; type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    field.SetValue(copy, Copy(field.GetValue(source)));
                }
            }
            return copy;
        }
    }
}
