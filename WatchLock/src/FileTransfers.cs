/*
 * Checks a batch of file and folder paths against a destination folder before anything is touched,
 * then carries out each planned move or copy. Plan normalizes every path and returns TransferPlan
 * records. It rejects missing sources, drive roots, folders placed into themselves, overlapping
 * selections, clashing names and existing targets. Because all checks run first, a rejected batch
 * fails before any file is changed. Execute then handles one plan at a time. Folder copies are
 * built in a temporary sibling folder and renamed into place, and cross-drive folder moves reuse
 * that copy path and delete the source afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WatchLock;

public static class FileTransfers
{
    /// <summary>
    /// Makes the path absolute and drops a trailing separator, so "C:\a\" and "C:\a" compare equal,
    /// while a root such as "C:\" keeps its separator.
    /// </summary>
    static string Normal(string path) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    /// <summary>
    /// True when path equals parent or lies below it, ignoring case. Appending the separator stops
    /// "C:\ab" from counting as inside "C:\a". TrimEnd first makes a root work too: "C:\" becomes
    /// "C:" plus "\".
    /// </summary>
    public static bool IsWithin(string path, string parent)
    {
        path = Normal(path);
        parent = Normal(parent);
        return string.Equals(path, parent, StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith(parent.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Walks from the folder up to its root, and any level that is a symbolic link or junction
    /// (LinkTarget set) aborts the whole batch.
    /// </summary>
    static void RejectLinkedAncestors(string path)
    {
        for (var item = new DirectoryInfo(path); item != null; item = item.Parent)
            if (item.LinkTarget != null)
                throw new IOException("暂不向链接或联接文件夹投递，请使用真实文件夹。");
    }

    public static IReadOnlyList<TransferPlan> Plan(IEnumerable<string> sources, string destination)
    {
        destination = Normal(destination);
        if (!Directory.Exists(destination)) throw new DirectoryNotFoundException("目标文件夹暂不可用。");
        RejectLinkedAncestors(destination);
        var plans = new List<TransferPlan>();
        var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Case-insensitive Distinct means an item selected twice is planned once, so it cannot
        // trip the duplicate-target check below.
        var inputs = sources.Select(Normal).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        foreach (var source in inputs)
        {
            bool directory = Directory.Exists(source);
            if (!directory && !File.Exists(source)) throw new FileNotFoundException("源文件暂不可用。", source);
            // GetPathRoot returns the path itself only for a drive root.
            if (directory && string.Equals(Path.GetPathRoot(source), source, StringComparison.OrdinalIgnoreCase))
                throw new IOException("不能移动整个磁盘根目录。");
            if (directory && IsWithin(destination, source))
                throw new IOException("不能将文件夹放入自身或子文件夹。");
            // Moving a folder and also an item inside it would handle that item twice.
            if (directory && inputs.Any(other => other != source && IsWithin(other, source)))
                throw new IOException("请不要同时投递父文件夹和其中的文件。");
            string target = Path.Combine(destination, Path.GetFileName(source));
            // The source already sits directly in the destination, e.g. C:\x\a.txt dropped on C:\x
            // gives target C:\x\a.txt, so the plan is kept but marked as nothing to do.
            bool noop = string.Equals(source, target, StringComparison.OrdinalIgnoreCase);
            // Two sources with the same name from different folders would land on one target.
            if (!targets.Add(target)) throw new IOException("所选文件存在同名项目，未开始操作。");
            // A no-op target is the source itself, so it is exempt; the LinkTarget test also
            // catches a link already occupying that name.
            if (!noop && (File.Exists(target) || Directory.Exists(target) ||
                    new FileInfo(target).LinkTarget != null))
                throw new IOException("目标已有同名项目，不会覆盖：" + Path.GetFileName(target));
            plans.Add(new TransferPlan(source, target, directory, noop));
        }
        return plans;
    }

    public static void Execute(TransferPlan plan, bool copy)
    {
        // Plans should come from Plan, which already refused existing targets; every call below
        // passes overwrite false or fails on an existing name.
        if (plan.NoOp) return;
        if (copy)
        {
            if (plan.Directory)
            {
                // Links anywhere in the tree abort here, before any folder or file has been
                // created.
                ValidateCopyTree(plan.Source);
                // The temporary folder sits next to the destination, so the final Directory.Move
                // stays on the same drive.
                string temporary = Path.Combine(Path.GetDirectoryName(plan.Destination)!,
                    ".watchlock-copy-" + Guid.NewGuid().ToString("N"));
                try
                {
                    CopyTree(plan.Source, temporary);
                    Directory.Move(temporary, plan.Destination);
                }
                catch (Exception ex)
                {
                    // Any failure is wrapped with the temporary path so a partial copy can be
                    // found and removed by hand.
                    throw new IOException($"文件夹复制未完成，原件保留。若有部分副本，位置为：{temporary}",
                        ex);
                }
            }
            else File.Copy(plan.Source, plan.Destination, false);
        }
        else if (plan.Directory && string.Equals(Path.GetPathRoot(plan.Source), Path.GetPathRoot(plan.Destination),
                StringComparison.OrdinalIgnoreCase)) Directory.Move(plan.Source, plan.Destination);
        // Directory.Move cannot leave its drive, so a folder moving to another drive is copied
        // whole first and the original deleted after.
        else if (plan.Directory) { Execute(plan, copy: true); Directory.Delete(plan.Source, true); }
        else File.Move(plan.Source, plan.Destination, false);
    }

    /// <summary>
    /// Recurses through real subfolders; a linked folder is caught by the LinkTarget check at the
    /// top of the next call, a linked file by the one below.
    /// </summary>
    static void ValidateCopyTree(string directory)
    {
        if (new DirectoryInfo(directory).LinkTarget != null)
            throw new IOException("暂不递归复制链接或联接文件夹。");
        foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
        {
            if (Directory.Exists(entry)) ValidateCopyTree(entry);
            else if (new FileInfo(entry).LinkTarget != null)
                throw new IOException("文件夹含链接，请使用资源管理器复制。");
        }
    }

    /// <summary>
    /// Refuses to merge into an existing item, then copies this level's files before recursing
    /// depth-first into each subfolder.
    /// </summary>
    static void CopyTree(string source, string destination)
    {
        if (Directory.Exists(destination) || File.Exists(destination))
            throw new IOException("目标已存在，不会合并或覆盖。");
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.EnumerateFiles(source))
            File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), false);
        foreach (var child in Directory.EnumerateDirectories(source))
            CopyTree(child, Path.Combine(destination, Path.GetFileName(child)));
    }
}
