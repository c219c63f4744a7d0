namespace ScryLinuxHost.Shared
{
    /// <summary>
    /// Maps a path under a source root to the same relative path under a destination
    /// root, and copies whole directory trees. Nested folders are preserved.
    /// </summary>
    public static class PayloadTree
    {
        /// <summary>
        /// Map <paramref name="path"/> under <paramref name="sourceRoot"/> to the
        /// equivalent under <paramref name="destRoot"/>.
        /// </summary>
        /// <exception cref="ArgumentException">
        /// <paramref name="path"/> is not under <paramref name="sourceRoot"/>.
        /// </exception>
        public static string MapPath(string sourceRoot, string path, string destRoot)
        {
            var src = Normalize(sourceRoot);
            var full = Path.GetFullPath(path);
            var relative = Path.GetRelativePath(src, full);
            // A relative path that climbs out with ".." or stays rooted on another volume lies
            // outside the source root and is rejected.
            if (relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
                || Path.IsPathRooted(relative))
            {
                throw new ArgumentException($"{path} is not inside {sourceRoot}", nameof(path));
            }

            // The source root itself maps to the destination root rather than to a "." path under
            // it.
            return relative == "." ? Normalize(destRoot) : Path.Combine(Normalize(destRoot), relative);
        }

        /// <summary>
        /// Copy every file and folder from <paramref name="source"/> to
        /// <paramref name="dest"/>, preserving nested directories and files.
        /// <paramref name="onDirectory"/>, when given, is called for each
        /// created directory. Returns <c>false</c> when source and destination
        /// are the same path (no copy needed).
        /// </summary>
        public static bool CopyTree(string source, string dest, Action<string>? onDirectory = null)
        {
            var src = Normalize(source);
            var dst = Normalize(dest);
            // Ordinal comparison of normalized full paths means case-different spellings count as
            // different directories.
            if (string.Equals(src, dst, StringComparison.Ordinal))
            {
                return false;
            }

            Directory.CreateDirectory(dst);
            onDirectory?.Invoke(dst);

            // Directories are created first so empty folders are reproduced; file copies still
            // ensure their own parent exists.
            foreach (var dir in Directory.GetDirectories(src, "*", SearchOption.AllDirectories))
            {
                var target = MapPath(src, dir, dst);
                Directory.CreateDirectory(target);
                onDirectory?.Invoke(target);
            }

            foreach (var file in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
            {
                var target = MapPath(src, file, dst);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Existing destination files are overwritten; files only in the destination are
                // left in place.
                File.Copy(file, target, overwrite: true);
            }

            return true;
        }

        /// <summary>
        /// Full path with the trailing separator removed, so "/a/b/" and "/a/b" compare equal.
        /// </summary>
        private static string Normalize(string dir)
            => Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir));
    }
}
