/*
 * Remembers whether the onboarding tour was seen by using the existence of a marker file as the
 * flag; the file's text is never read. Default keeps the marker under the user's local application
 * data folder. IO and access errors are swallowed on both reading and writing.
 */
using System;
using System.IO;

namespace AlsaNor.Desktop.Onboarding;

public sealed class TourStore : ITourStore
{
    public static TourStore Default { get; } = new(
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AlsaNor", "tour-seen.txt"));

    private readonly string _path;

    public TourStore(string path)
    {
        _path = path ?? throw new ArgumentNullException(nameof(path));
    }

    /// <summary>
    /// An IO or access error reads as not seen, so the tour would show again rather than the error
    /// surfacing.
    /// </summary>
    public bool HasSeen
    {
        get
        {
            try
            {
                return File.Exists(_path);
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    public void MarkSeen()
    {
        try
        {
            // The folder may not exist yet on a machine that never marked the tour. Without it,
            // WriteAllText would throw DirectoryNotFoundException, an IOException, and the mark
            // would be silently lost.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, "شوهدت الجولة التعريفيّة على هذا الجهاز.");
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
