/*
 * Sends files to the Recycle Bin instead of deleting them outright, so that an image dropped from
 * the clipboard history can still be restored.
 */
using System.IO;
using Microsoft.VisualBasic.FileIO;

namespace BravaNo.Storage;

public static class RecycleBin
{
    /// <summary>Moves the file to the Recycle Bin; a missing file or any failure is ignored.</summary>
    public static void TrySend(string path)
    {
        try
        {
            if (File.Exists(path))
                FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
        }
        catch { }
    }
}
