/*
 * Takes a snapshot of the top-level files of one directory (size and last-write time per file
 * name) and later compares the directory against it to find new and changed files. Init has to run
 * before Check. Check never updates the snapshot, so every call compares against the state at
 * Init. A limit of 0 turns off the matching check, and subdirectories are never examined.
 */
namespace ObvaRia.Sandboxcs.Services;

/// <summary>
/// This is the outcome of a single Check call. When a limit is exceeded, the lists and counts cover
/// only the files enumerated before the violation.
/// </summary>
public class FileCheckResult
{
    public bool LimitExceeded { get; set; }
    public string ViolatedReason { get; set; } = "";
    public List<string> ModifiedOrCreatedFiles { get; set; } = [];
    public int NewFilesCount { get; set; }
    public ulong LargestFileSize { get; set; }
}

public class FileMonitor
{
    /// <summary>
    /// The key is the bare file name because only the top level is scanned. OrdinalIgnoreCase
    /// treats "A.txt" and "a.txt" as the same entry.
    /// </summary>
    private readonly Dictionary<string, (ulong Size, DateTime LastWriteUtc)> _baseline = new(StringComparer.OrdinalIgnoreCase);
    private string _directory = "";
    private ulong _maxFileSizeBytes;
    private uint _maxFileCount;

    public void Init(string directory, ulong maxFileSizeBytes, uint maxFileCount)
    {
        _directory = Path.GetFullPath(directory);
        _maxFileSizeBytes = maxFileSizeBytes;
        _maxFileCount = maxFileCount;
        // Clearing the baseline makes a repeated Init replace the snapshot instead of merging into
        // it.
        _baseline.Clear();

        if (Directory.Exists(_directory))
        {
            try
            {
                foreach (var file in Directory.EnumerateFiles(_directory, "*", SearchOption.TopDirectoryOnly))
                {
                    try
                    {
                        var info = new FileInfo(file);
                        // A file whose info cannot be read is left out of the baseline, so a later
                        // Check counts it as new.
                        _baseline[info.Name] = ((ulong)info.Length, info.LastWriteTimeUtc);
                    }
                    catch { }
                }
            }
            catch { }
        }
    }

    public FileCheckResult Check()
    {
        var result = new FileCheckResult();

        // A directory that does not exist yields an empty result with no violation.
        if (!Directory.Exists(_directory))
            return result;

        try
        {
            foreach (var file in Directory.EnumerateFiles(_directory, "*", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    var info = new FileInfo(file);
                    string name = info.Name;
                    ulong currentSize = (ulong)info.Length;

                    bool isNew = false;
                    bool isModified = false;

                    if (!_baseline.TryGetValue(name, out var baseline))
                    {
                        isNew = true;
                    }
                    else if (baseline.Size != currentSize || baseline.LastWriteUtc != info.LastWriteTimeUtc)
                    {
                        isModified = true;
                    }

                    if (isNew || isModified)
                    {
                        result.ModifiedOrCreatedFiles.Add(name);
                        if (isNew) result.NewFilesCount++;
                        // LargestFileSize covers only new or modified files, not unchanged ones.
                        if (currentSize > result.LargestFileSize) result.LargestFileSize = currentSize;

                        // The check returns at the first oversized file. With a limit of 1000 and
                        // a new 1500-byte file, the reason reads "(1500 bytes > 1000 bytes)", and
                        // files not yet enumerated are not counted.
                        if (_maxFileSizeBytes > 0 && currentSize > _maxFileSizeBytes)
                        {
                            if (!result.LimitExceeded)
                            {
                                result.LimitExceeded = true;
                                result.ViolatedReason = $"File size limit exceeded: {name} ({currentSize} bytes > {_maxFileSizeBytes} bytes)";
                                return result; // immediate terminate
                            }
                        }
                    }
                }
                catch { }
            }
        }
        catch { }

        // Check new file count
        if (_maxFileCount > 0 && result.NewFilesCount > _maxFileCount)
        {
            // Only newly created files count toward this limit, not modified ones. With a limit of
            // 3 and four new files, the reason becomes "4 > 3".
            if (!result.LimitExceeded)
            {
                result.LimitExceeded = true;
                result.ViolatedReason = $"File count limit exceeded: {result.NewFilesCount} > {_maxFileCount}";
                return result;
            }
        }

        return result;
    }
}
