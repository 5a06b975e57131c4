using System;

namespace GalveLor;

/// <summary>MPQ member paths: backslash-separated, as the client keeps them.</summary>
internal static class MpqPath
{
    /// <summary>
    /// Either separator counts. With neither, the result is -1, so FileName returns the whole path.
    /// </summary>
    private static int LastSlash(string path)
        => Math.Max(path.LastIndexOf('\\'), path.LastIndexOf('/'));

    /// <summary>The file part of <paramref name="path"/>.</summary>
    public static string FileName(string path)
        => path[(LastSlash(path) + 1)..];

    /// <summary>The folder part of <paramref name="path"/>, empty when there is none.</summary>
    public static string Directory(string path)
    {
        int slash = LastSlash(path);
        return slash < 0 ? "" : path[..slash];
    }

    /// <summary>The path without its extension; folders may hold dots.</summary>
    public static string WithoutExtension(string path)
    {
        int dot = path.LastIndexOf('.');
        // A dot that sits only in the folder part, as in "a.b\\c", is not an extension. The path
        // comes back unchanged.
        return dot <= LastSlash(path) ? path : path[..dot];
    }

    /// <summary>The member path of <paramref name="name"/> inside <paramref name="directory"/>.</summary>
    public static string Join(string directory, string name)
        => directory.Length == 0 ? name : directory + "\\" + name;
}
