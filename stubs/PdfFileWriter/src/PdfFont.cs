// Stand-in for PdfFileWriter.PdfFont, which no registry here serves.
// A font family and style; the font files come from the machine's font folders.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Fonts;

namespace PdfFileWriter
{
    /// <summary>
    /// A font of a document, usable at any size.
    /// </summary>
    public class PdfFont
    {
        private readonly Dictionary<double, XFont> _sizes = new Dictionary<double, XFont>();
        private readonly PdfDocument _document;

        static PdfFont()
        {
            if (GlobalFontSettings.FontResolver == null)
            {
                GlobalFontSettings.FontResolver = new MachineFontResolver();
            }
        }

        private PdfFont(PdfDocument document, string familyName, FontStyle style)
        {
            _document = document;
            FamilyName = familyName;
            Style = style;
        }

        internal string FamilyName { get; }
        internal FontStyle Style { get; }

        /// <summary>
        /// A font of the family and style; the font is always embedded, so embed is not needed.
        /// </summary>
        public static PdfFont CreatePdfFont(PdfDocument document, string fontFamilyName, FontStyle fontStyle, bool embed)
        {
            return new PdfFont(document, fontFamilyName, fontStyle);
        }

        /// <summary>
        /// How far the font reaches below the baseline at this size, in the document's unit.
        /// </summary>
        public double Descent(double fontSize)
        {
            XFont font = ToXFont(fontSize);
            return Math.Abs((double)font.Metrics.Descent) * fontSize / font.Metrics.UnitsPerEm / _document.ScaleFactor;
        }

        /// <summary>Ascent at this size, in the document's unit.</summary>
        internal double Ascent(double fontSize)
        {
            XFont font = ToXFont(fontSize);
            return Math.Abs((double)font.Metrics.Ascent) * fontSize / font.Metrics.UnitsPerEm / _document.ScaleFactor;
        }

        /// <summary>Distance between two baselines at this size, in the document's unit.</summary>
        internal double LineSpacing(double fontSize)
        {
            return ToXFont(fontSize).GetHeight() / _document.ScaleFactor;
        }

        internal XFont ToXFont(double fontSize)
        {
            XFont font;
            if (!_sizes.TryGetValue(fontSize, out font))
            {
                XFontStyleEx style = XFontStyleEx.Regular;
                if ((Style & FontStyle.Bold) != 0)
                {
                    style |= XFontStyleEx.Bold;
                }
                if ((Style & FontStyle.Italic) != 0)
                {
                    style |= XFontStyleEx.Italic;
                }
                font = new XFont(FamilyName, fontSize, style, new XPdfFontOptions(PdfSharp.Pdf.PdfFontEncoding.Unicode));
                _sizes[fontSize] = font;
            }
            return font;
        }
    }

    /// <summary>
    /// Finds TrueType files in the machine's font folders. A family with no file of its own is
    /// replaced by a common sans-serif family that is present.
    /// </summary>
    internal class MachineFontResolver : IFontResolver
    {
        private static readonly string[] Fallbacks = { "arial", "liberationsans", "dejavusans", "freesans" };
        private static readonly string[][] Suffixes =
        {
            new[] { "", "regular", "book" },
            new[] { "bd", "bold" },
            new[] { "i", "italic", "oblique" },
            new[] { "bi", "bolditalic", "boldoblique" }
        };

        private readonly Dictionary<string, string> _files = new Dictionary<string, string>();

        public MachineFontResolver()
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string[] folders =
            {
                Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
                "/usr/share/fonts",
                "/usr/local/share/fonts",
                Path.Combine(home, ".fonts"),
                Path.Combine(home, ".local/share/fonts")
            };
            foreach (string folder in folders)
            {
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                {
                    continue;
                }
                foreach (string file in Directory.GetFiles(folder, "*.*", SearchOption.AllDirectories))
                {
                    // Only files ending in .ttf are indexed here, so a family installed only in
                    // another font format is not found by this lookup and falls back to another
                    // family; PdfFileWriter instead gets its fonts from Windows through GDI.
                    if (file.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase))
                    {
                        string key = Normalize(Path.GetFileNameWithoutExtension(file));
                        if (!_files.ContainsKey(key))
                        {
                            _files[key] = file;
                        }
                    }
                }
            }
        }

        private static string Normalize(string name)
        {
            return name.Replace(" ", "").Replace("-", "").Replace("_", "").ToLowerInvariant();
        }

        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
        {
            int style = (bold ? 1 : 0) + (italic ? 2 : 0);
            var families = new List<string> { Normalize(familyName) };
            families.AddRange(Fallbacks);
            foreach (string family in families)
            {
                foreach (string suffix in Suffixes[style])
                {
                    string path;
                    if (_files.TryGetValue(family + suffix, out path))
                    {
                        return new FontResolverInfo(path);
                    }
                }
            }
            foreach (string family in families)
            {
                foreach (string suffix in Suffixes[0])
                {
                    string path;
                    if (_files.TryGetValue(family + suffix, out path))
                    {
                        return new FontResolverInfo(path, bold, italic);
                    }
                }
            }
            foreach (string path in _files.Values)
            {
                return new FontResolverInfo(path, bold, italic);
            }
            return null;
        }

        public byte[] GetFont(string faceName)
        {
            return File.ReadAllBytes(faceName);
        }
    }
}
