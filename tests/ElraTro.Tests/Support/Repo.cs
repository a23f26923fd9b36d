/*
 * Finds the checkout root once, walking up from the test assembly's folder to the first directory
 * holding ElraTro.slnx, and builds paths beneath it.
 */
using System;
using System.IO;

namespace ElraTro.Tests.Support
{
    /// <summary>Finds files of this checkout (the folder holding ElraTro.slnx) from the test assembly.</summary>
    public static class Repo
    {
        public static readonly string Root = Find();

        public static string File(params string[] parts) => Path.Combine(Root, Path.Combine(parts));

        static string Find()
        {
            var dir = new DirectoryInfo(Path.GetDirectoryName(typeof(Repo).Assembly.Location));
            while (dir != null && !System.IO.File.Exists(Path.Combine(dir.FullName, "ElraTro.slnx")))
                dir = dir.Parent;
            // With no such folder up to the filesystem root this throws, and because Root is
            // static, the first use of Repo fails with a TypeInitializationException.
            return dir?.FullName ?? throw new InvalidOperationException("ElraTro.slnx not found above the test assembly.");
        }
    }
}
