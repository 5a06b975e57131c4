using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Media;
using Avalonia.Media.Fonts;
using Avalonia.Platform;
using GalveLor;

namespace DalteNor.Launcher;

// The client's UI fonts live in the MPQs it loads, which means we can use them
internal static class ClientFonts
{
    private const string CollectionKey = "fonts:client";

    // Used whenever the client's own fonts can't be loaded
    private const string Fallback = "Georgia, serif";

    // The display face and the text face. Used when the MPQs are there
    public static FontFamily Title { get; private set; } = new FontFamily(Fallback);

    public static FontFamily Body { get; private set; } = new FontFamily(Fallback);

    // Any of the caught failures leaves the fallback fonts in place
    public static void Load(GameFolder folder)
    {
        // Nothing is thrown when the archive is absent; Title and Body keep the fallback families
        // set at startup.
        var path = GameFiles.Child(folder.Data, "fonts.MPQ");
        if (!File.Exists(path))
        {
            return;
        }

        try
        {
            byte[] morpheus, frizQt;
            using (var reader = new MpqReader(path))
            {
                morpheus = reader.Read(@"Fonts\MORPHEUS.TTF");
                frizQt = reader.Read(@"Fonts\FRIZQT__.TTF");
            }

            // Entries the archive returns as null are dropped, so a missing MORPHEUS.TTF shifts
            // FRIZQT__ to index 0 and the counts no longer line up with the two faces.
            var collection = new FileFontCollection(
                new Uri(CollectionKey),
                new[] { morpheus, frizQt }.Where(bytes => bytes != null));

            // Registering the collection is what lets the "fonts:client#Name" family URIs below
            // resolve.
            FontManager.Current.AddFontCollection(collection);

            // Indexes follow the order faces were added during Initialize, not the order of the
            // file names above.
            Title = Family(collection, 0);
            Body = Family(collection, 1);
        }
        catch (Exception unreadable) when (unreadable is IOException
                                           or UnauthorizedAccessException
                                           or InvalidDataException
                                           or InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Yields e.g. "fonts:client#Morpheus, Georgia, serif", so glyphs the client face lacks are
    /// drawn from the fallback.
    /// </summary>
    private static FontFamily Family(FileFontCollection collection, int index)
    {
        // A face that couldn't be loaded leaves the fallback to carry it
        return index < collection.Count
            ? new FontFamily(CollectionKey + "#" + collection[index].Name + ", " + Fallback)
            : new FontFamily(Fallback);
    }

    // A font collection built from font files held in memory
    private sealed class FileFontCollection : FontCollectionBase
    {
        private readonly Uri m_key;

        private readonly List<byte[]> m_fonts;

        private readonly List<FontFamily> m_families = new();

        public FileFontCollection(Uri key, IEnumerable<byte[]> fonts)
        {
            m_key = key;
            m_fonts = fonts.ToList();
        }

        public override Uri Key => m_key;

        public override int Count => m_families.Count;

        public override FontFamily this[int index] => m_families[index];

        public override void Initialize(IFontManagerImpl fontManager)
        {
            foreach (var bytes in m_fonts)
            {
                // Bytes the font manager rejects are skipped, leaving Count smaller than the
                // number of files read.
                if (Create(fontManager, bytes) is not { } typeface)
                {
                    continue;
                }

                // Faces are keyed by family, then by style, weight and stretch; a second face with
                // the same key is ignored by TryAdd.
                _ = _glyphTypefaceCache
                    .GetOrAdd(typeface.FamilyName, _ => new ConcurrentDictionary<FontCollectionKey, IGlyphTypeface>())
                    .TryAdd(new FontCollectionKey(typeface.Style, typeface.Weight, typeface.Stretch), typeface);

                m_families.Add(new FontFamily(m_key, typeface.FamilyName));
            }
        }

        // IFontManagerImpl.TryCreateGlyphTypeface, called by name over reflection, without
        // font simulations
        private static IGlyphTypeface Create(IFontManagerImpl fontManager, byte[] font)
        {
            // When the method isn't found under this name and signature, every face returns null
            // and the fallback fonts stay in use.
            var method = typeof(IFontManagerImpl).GetMethod(
                "TryCreateGlyphTypeface",
                new[] { typeof(Stream), typeof(FontSimulations), typeof(IGlyphTypeface).MakeByRefType() });
            // The third slot receives the out parameter once Invoke returns.
            var arguments = new object[] { new MemoryStream(font), FontSimulations.None, null! };
            return method is not null && (bool)method.Invoke(fontManager, arguments)!
                ? (IGlyphTypeface)arguments[2]
                : null;
        }

        public override bool TryGetGlyphTypeface(string familyName, FontStyle style, FontWeight weight,
                                                 FontStretch stretch, out IGlyphTypeface glyphTypeface)
        {
            glyphTypeface = null;
            if (!_glyphTypefaceCache.TryGetValue(familyName, out var styles) || styles.IsEmpty)
            {
                return false;
            }

            // The exact style if there is one, otherwise the first face of the family
            if (!styles.TryGetValue(new FontCollectionKey(style, weight, stretch), out glyphTypeface))
            {
                // Any face of a known family is returned rather than failing, so a bold or italic
                // request gets the regular face.
                glyphTypeface = styles.Values.First();
            }

            return true;
        }

        public override System.Collections.Generic.IEnumerator<FontFamily> GetEnumerator()
        {
            return m_families.GetEnumerator();
        }
    }
}
