/*
 * Builds the launcher's list of programs and starts them, doing all shell work on background
 * single-threaded-apartment threads. Load gathers entries from three sources in a fixed order: the
 * shell's AppsFolder through late-bound COM, then .lnk and .appref-ms files under the per-user and
 * all-users Start menu Programs folders, then the user's custom programs. Entries are
 * de-duplicated at each stage, and the result is sorted by name. Icons are loaded separately by
 * LoadIconsAsync, after the list exists, and each one is handed back through a callback. Launch
 * starts an entry: shell: targets go through explorer.exe, and every other target goes through
 * shell execute.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SpotStart;

internal static class AppCatalog
{
    /// <summary>
    /// Runs Load on a new STA thread, so the returned task faults if Load itself throws.
    /// </summary>
    public static Task<List<AppEntry>> LoadAsync(IEnumerable<CustomProgram> custom, Action<string> log)
    {
        // Copies the custom programs now, on the caller's thread, so the worker thread never
        // enumerates a collection the caller may change later.
        var saved = custom.ToArray();
        return OnSta(() => Load(saved, log));
    }

    private static List<AppEntry> Load(CustomProgram[] custom, Action<string> log)
    {
        // Keyed by display name, ignoring case, and every insert is a TryAdd, so the first source
        // to supply a name wins. AppsFolder apps therefore beat Start menu shortcuts that share
        // their name.
        Dictionary<string, AppEntry> entries = new(StringComparer.OrdinalIgnoreCase);
        // Declared outside the try so that the finally block can release whichever COM objects
        // were created before a failure.
        dynamic? shell = null;
        dynamic? folder = null;
        dynamic? items = null;
        try
        {
            shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application")!);
            folder = shell!.NameSpace("shell:AppsFolder");
            if (folder != null)
            {
                items = folder.Items();
                int total = items.Count;
                for (int index = 0; index < total; index++)
                {
                    dynamic? item = null;
                    try
                    {
                        item = items.Item(index);
                        string name = item.Name;
                        string path = item.Path;
                        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(path))
                            continue;
                        // Rooted paths and shell: paths are kept unchanged. Any other item path is
                        // treated as relative to the AppsFolder, so Notes!App becomes
                        // shell:AppsFolder\Notes!App.
                        string target = path.StartsWith("shell:", StringComparison.OrdinalIgnoreCase)
                            || Path.IsPathRooted(path) ? path : "shell:AppsFolder\\" + path;
                        // The target doubles as the Id, which MergeCustom later compares against
                        // custom paths.
                        entries.TryAdd(name, new AppEntry { Id = target, Name = name, Target = target, Source = "Installed app" });
                    }
                    catch (Exception ex) { log($"Skipped a shell app: {ex.Message}"); }
                    finally { Release(item); }
                }
            }
        }
        catch (Exception ex) { log($"AppsFolder scan: {ex.Message}"); }
        finally
        {
            // Objects are released in the reverse order of creation. A failed scan is only logged,
            // and loading continues with the Start menu.
            Release(items);
            Release(folder);
            Release(shell);
        }

        foreach (Environment.SpecialFolder root in
            new[] { Environment.SpecialFolder.Programs, Environment.SpecialFolder.CommonPrograms })
        {
            string directory = Environment.GetFolderPath(root);
            if (!Directory.Exists(directory)) continue;
            try
            {
                // Skipping reparse points stops junctions and symbolic links from being followed.
                // Unreadable folders are passed over instead of ending the walk.
                EnumerationOptions options = new()
                {
                    RecurseSubdirectories = true,
                    IgnoreInaccessible = true,
                    AttributesToSkip = FileAttributes.ReparsePoint
                };
                foreach (string file in Directory.EnumerateFiles(directory, "*", options))
                {
                    // Only shortcut-type files count. An exception during the walk stops that
                    // root, but entries already added are kept.
                    if (!Path.GetExtension(file).Equals(".lnk", StringComparison.OrdinalIgnoreCase) &&
                        !Path.GetExtension(file).Equals(".appref-ms", StringComparison.OrdinalIgnoreCase)) continue;
                    string name = Path.GetFileNameWithoutExtension(file);
                    entries.TryAdd(name, new AppEntry { Id = file, Name = name, Target = file, Source = "Start menu" });
                }
            }
            catch (Exception ex) { log($"Start menu scan: {ex.Message}"); }
        }
        return MergeCustom(entries.Values, custom);
    }
    /// <summary>
    /// Adds each custom program whose name and path are both non-blank. A program is skipped if its
    /// path matches, ignoring case, an existing entry's Id or an earlier custom path. Duplicate
    /// names are allowed here.
    /// </summary>
    internal static List<AppEntry> MergeCustom(IEnumerable<AppEntry> installed, IEnumerable<CustomProgram> custom)
    {
        List<AppEntry> merged = installed.ToList();
        HashSet<string> paths = new(merged.Select(app => app.Id), StringComparer.OrdinalIgnoreCase);
        foreach (CustomProgram program in custom)
        {
            if (string.IsNullOrWhiteSpace(program.Name) ||
                string.IsNullOrWhiteSpace(program.Path) ||
                !paths.Add(program.Path)) continue;
            merged.Add(new AppEntry
            {
                Id = program.Path,
                Name = program.Name,
                Target = program.Path,
                Source = "Added by you"
            });
        }
        // Sorted by name in the current culture, ignoring case, so installed and custom entries
        // are interleaved.
        return merged.OrderBy(app => app.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// All icons are read one after another on a single STA thread. The loaded callback runs on
    /// that thread, and the task completes after the last entry.
    /// </summary>
    public static Task LoadIconsAsync(IEnumerable<AppEntry> entries, Action<AppEntry, ImageSource> loaded)
    {
        AppEntry[] snapshot = entries.ToArray();
        return OnSta(() =>
        {
            foreach (AppEntry entry in snapshot)
            {
                // Entries whose icon cannot be read are skipped without calling loaded.
                ImageSource? icon = ReadIcon(entry.Target);
                if (icon != null) loaded(entry, icon);
            }
            return true;
        });
    }

    /// <summary>
    /// Returns a frozen 40×40 image for a path or shell name, or null on any failure.
    /// </summary>
    private static ImageSource? ReadIcon(string path)
    {
        NativeMethods.IShellItemImageFactory? factory = null;
        nint bitmap = IntPtr.Zero;
        try
        {
            Guid guid = typeof(NativeMethods.IShellItemImageFactory).GUID;
            NativeMethods.SHCreateItemFromParsingName(path, IntPtr.Zero, ref guid, out factory);
            NativeMethods.SIZE size = new() { Width = 40, Height = 40 };
            // GetImage returns an HRESULT, so any nonzero value, like a null bitmap handle, means
            // there is no icon.
            int result = factory.GetImage(size, 256u, out bitmap);
            if (result != 0 || bitmap == IntPtr.Zero) return null;
            BitmapSource image = Imaging.CreateBitmapSourceFromHBitmap(
                bitmap,
                IntPtr.Zero,
                System.Windows.Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
            // Freezing makes the image usable from the UI thread even though it was created on
            // this worker thread.
            image.Freeze();
            return image;
        }
        catch { return null; }
        finally
        {
            // The bitmap handle is deleted on every path, because the BitmapSource holds its own
            // copy of the pixels.
            if (bitmap != IntPtr.Zero) NativeMethods.DeleteObject(bitmap);
            Release(factory);
        }
    }

    public static void Launch(AppEntry app)
    {
        if (app.Target.StartsWith("shell:", StringComparison.OrdinalIgnoreCase))
        {
            // explorer.exe receives the shell: name as its single argument, because such names are
            // not file paths.
            Process.Start(new ProcessStartInfo("explorer.exe")
            {
                UseShellExecute = true,
                ArgumentList = { app.Target }
            });
            return;
        }
        // Shell execute opens shortcuts, .appref-ms files and ordinary files through their
        // registered handlers.
        Process.Start(new ProcessStartInfo(app.Target) { UseShellExecute = true });
    }
    /// <summary>
    /// Drops every runtime reference to a COM object at once. Null values and non-COM objects are
    /// ignored.
    /// </summary>
    private static void Release(object? item)
    {
        if (item != null && Marshal.IsComObject(item))
            Marshal.FinalReleaseComObject(item);
    }
    /// <summary>
    /// Starts a dedicated background STA thread for each call and returns a task that reports the
    /// work's result or exception.
    /// </summary>
    private static Task<T> OnSta<T>(Func<T> work)
    {
        // With asynchronous continuations, code awaiting the task does not resume on the
        // short-lived STA thread.
        TaskCompletionSource<T> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        Thread thread = new(() =>
        {
            try { completion.SetResult(work()); }
            catch (Exception ex) { completion.SetException(ex); }
        })
        { IsBackground = true, Name = "SpotStart shell catalog" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }
}
