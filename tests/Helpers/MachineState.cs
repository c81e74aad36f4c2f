using System;
using System.IO;
using System.Linq;
using System.Threading;
using JaldaTro;

namespace Tests
{
    /// <summary>
    /// Test helper: leaves the machine as the tests found it. Each call returns what puts it back on Dispose.
    /// </summary>
    public static class MachineState
    {
        const string Suffix = ".testaside";

        /// <summary>
        /// Moves the files and folders that exist aside (beside them, with a suffix); putting them back deletes
        /// what the test left at the paths.
        /// </summary>
        public static IDisposable SetAside(params string[] paths)
        {
            foreach (string path in paths)
                Move(path, path + Suffix);
            return new Undo(() =>
            {
                foreach (string path in paths)
                {
                    if (Directory.Exists(path))
                        Directory.Delete(path, true);
                    else if (File.Exists(path))
                        File.Delete(path);
                    Move(path + Suffix, path);
                }
            });
        }

        /// <summary>
        /// Points the named Constants fields at folder/name; putting back restores their values.
        /// </summary>
        public static IDisposable Redirect(string folder, params string[] fields)
        {
            var saved = fields.Select(f => typeof(Constants).GetField(f)).ToDictionary(f => f, f => f.GetValue(null));
            foreach (var field in saved.Keys)
                field.SetValue(null, Path.Combine(folder, field.Name));
            return new Undo(() =>
            {
                foreach (var (field, value) in saved)
                    field.SetValue(null, value);
            });
        }

        static void Move(string from, string to)
        {
            if (Directory.Exists(from))
                Directory.Move(from, to);
            else if (File.Exists(from))
                File.Move(from, to);
        }

        // puts back once, however often it is disposed
        sealed class Undo : IDisposable
        {
            Action undo;
            public Undo(Action undo) { this.undo = undo; }
            public void Dispose() => Interlocked.Exchange(ref undo, null)?.Invoke();
        }
    }
}
