/*
 * Resolves CSS-style font family lists to SkiaSharp typefaces by asking Avalonia's FontManager for
 * a matching GlyphTypeface, then building an SKTypeface from that typeface's raw font stream.
 * FromFamilyName walks the comma-separated families in order and returns the first one that
 * resolves. A ConditionalWeakTable ties one FontData cache to each GlyphTypeface, so the stream is
 * read and parsed once per typeface. When the stream carries several faces, FontData scores each
 * face against the requested weight, stretch and style, and rebuilds the best one as a standalone
 * font blob.
 */
using Avalonia.Media;
using Avalonia.Media.Fonts;
using Avalonia.Platform;
using Svg.Skia.TypefaceProviders;
using SkiaSharp;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

namespace Avalonia.Svg.Skia
{
    public sealed class AvaloniaTypefaceProvider : ITypefaceProvider
    {
        /// <summary>
        /// Weak keys let a cache entry go away together with its GlyphTypeface. GetValue creates
        /// the FontData on first use for each glyph typeface.
        /// </summary>
        private readonly ConditionalWeakTable<GlyphTypeface, FontData> _fontData = new();
        private sealed class FontData
        {
            /// <summary>
            /// All reads and writes of _data happen under this lock, so concurrent callers for one
            /// GlyphTypeface read the stream at most once after a success.
            /// </summary>
            private readonly object _sync = new();
            private SKData? _data;

            /// <summary>
            /// After one success, later calls build a fresh SKTypeface from the cached blob without
            /// touching the stream again. A failed attempt caches nothing, so the next call retries
            /// from the stream.
            /// </summary>
            public SKTypeface? CreateTypeface(GlyphTypeface glyphTypeface)
            {
                lock (_sync)
                {
                    if (_data is not null)
                        return SKTypeface.FromData(_data);

                    if (!glyphTypeface.PlatformTypeface.TryGetStream(out var stream))
                        return null;

                    SKData? data;
                    using (stream)
                    {
                        data = SKData.Create(stream);
                    }

                    if (data is null)
                        return null;

                    try
                    {
                        var typeface = CreateTypeface(data, glyphTypeface, out var selectedData);
                        if (typeface is null)
                            return null;

                        _data = selectedData;
                        return typeface;
                    }
                    finally
                    {
                        // The raw stream blob is kept only when it was chosen as the cached data
                        // (a single-face font). It is disposed when a face was extracted from it,
                        // when nothing matched, or when an exception was thrown.
                        if (!ReferenceEquals(_data, data))
                            data.Dispose();
                    }
                }
            }

            /// <summary>
            /// Returns null with selectedData still equal to data when the blob has zero usable
            /// faces or none whose family name matches. The caller owns whichever blob ends up in
            /// selectedData.
            /// </summary>
            private static SKTypeface? CreateTypeface(SKData data, GlyphTypeface glyphTypeface, out SKData selectedData)
            {
                selectedData = data;
                var faceCount = GetCollectionFaceCount(data);
                // A negative count means the blob lacks the multi-face header, so it is loaded
                // whole.
                if (faceCount < 0)
                    return SKTypeface.FromData(data);

                SKTypeface? selectedTypeface = null;
                SKData? selectedFaceData = null;
                var selectedScore = int.MaxValue;
                try
                {
                    for (var i = 0; i < faceCount; i++)
                    {
                        var faceData = ExtractCollectionFace(data, i);
                        if (faceData is null)
                            continue;

                        SKTypeface? typeface = null;
                        try
                        {
                            typeface = SKTypeface.FromData(faceData);
                            if (typeface is null || !MatchesFamily(glyphTypeface, typeface.FamilyName))
                                continue;

                            var platform = glyphTypeface.PlatformTypeface;
                            var expectedSlant = platform.Style switch
                            {
                                FontStyle.Italic => SKFontStyleSlant.Italic,
                                FontStyle.Oblique => SKFontStyleSlant.Oblique,
                                _ => SKFontStyleSlant.Upright,
                            };
                            // Slant mismatch costs 10000, each unit of width difference costs
                            // 1000, and weight counts one per unit. With a weight gap under 1000,
                            // slant outranks width and width outranks weight. Example: request
                            // 700, stretch 5, italic; a face at 400, width 5, italic scores 300,
                            // while a face at 700, width 5, upright scores 10000.
                            var score = Math.Abs(typeface.FontWeight - (int)platform.Weight) +
                                        1000 * Math.Abs(typeface.FontWidth - (int)platform.Stretch) +
                                        (typeface.FontSlant == expectedSlant ? 0 : 10_000);
                            // Strictly lower scores win, so on ties the earliest face in the
                            // header order stays selected.
                            if (score >= selectedScore)
                                continue;

                            selectedTypeface?.Dispose();
                            selectedFaceData?.Dispose();
                            selectedTypeface = typeface;
                            selectedFaceData = faceData;
                            // Nulling the locals hands ownership to the selected variables so the
                            // finally block below does not dispose the winner. Rejected faces
                            // reach that block through continue and get disposed there.
                            typeface = null;
                            faceData = null;
                            selectedScore = score;
                            // A perfect score cannot be beaten, so the remaining faces are not
                            // parsed.
                            if (score == 0)
                                break;
                        }
                        finally
                        {
                            typeface?.Dispose();
                            faceData?.Dispose();
                        }
                    }

                    if (selectedFaceData is not null)
                    {
                        selectedData = selectedFaceData;
                        selectedFaceData = null;
                    }

                    var result = selectedTypeface;
                    selectedTypeface = null;
                    return result;
                }
                finally
                {
                    selectedTypeface?.Dispose();
                    selectedFaceData?.Dispose();
                }
            }

            /// <summary>
            /// Returns -1 when the first 4 bytes are not the expected tag (not a multi-face blob),
            /// and 0 when the header is truncated, has an unknown version, has no faces, or its
            /// offset array would run past the data. Example: version 0x00010000 with 3 faces needs
            /// at least 12 + 3 * 4 = 24 bytes; version 0x00020000 needs 12 more.
            /// </summary>
            private static int GetCollectionFaceCount(SKData data)
            {
                var bytes = data.AsSpan();
                if (bytes.Length < 4 || BinaryPrimitives.ReadUInt32BigEndian(bytes) != 0x74746366)
                    return -1;

                if (bytes.Length < 12)
                    return 0;

                var version = BinaryPrimitives.ReadUInt32BigEndian(bytes.Slice(4, 4));
                if (version != 0x00010000 && version != 0x00020000)
                    return 0;

                var count = BinaryPrimitives.ReadUInt32BigEndian(bytes.Slice(8, 4));
                // The arithmetic is done in ulong so a huge count cannot overflow. Passing this
                // check also bounds count by the data length, so the cast to int below cannot
                // overflow.
                if (count == 0 || 12UL + count * 4UL + (version == 0x00020000 ? 12UL : 0UL) > (ulong)bytes.Length)
                    return 0;

                return (int)count;
            }

            /// <summary>
            /// Copies one face into a new standalone blob: a 12-byte header, one 16-byte record per
            /// kept table, then each table padded to 4 bytes. Any failed structural check returns
            /// null and the caller skips the face.
            /// </summary>
            private static SKData? ExtractCollectionFace(SKData data, int index)
            {
                var bytes = data.AsSpan();
                var offset = BinaryPrimitives.ReadUInt32BigEndian(bytes.Slice(12 + index * 4, 4));
                // Face and table offsets are positions in the whole data, not in the face, which
                // is why both passes below slice bytes rather than face.
                if (offset > bytes.Length - 12)
                    return null;

                var face = bytes.Slice((int)offset);
                var version = BinaryPrimitives.ReadUInt32BigEndian(face);
                if (version is not (0x00010000 or 0x4f54544f or 0x74727565 or 0x74797031))
                    return null;

                var tableCount = BinaryPrimitives.ReadUInt16BigEndian(face.Slice(4, 2));
                // The record directory must fit inside the data after the 12-byte face header, 16
                // bytes per table.
                if (tableCount == 0 || tableCount > 4095 || tableCount > (face.Length - 12) / 16)
                    return null;

                var tableDirectory = face.Slice(12, tableCount * 16);
                var outputTables = 0;
                var headCount = 0;
                var outputSize = 12L;
                // The first pass only validates and sizes. Tables tagged 0x44534947 are dropped
                // from the output, and the table tagged 0x68656164 must occur exactly once with at
                // least 12 bytes, because its bytes 8 to 11 are rewritten later. Example: a
                // 13-byte table adds 16 + 16 = 32 to the size.
                for (var i = 0; i < tableCount; i++)
                {
                    var record = tableDirectory.Slice(i * 16, 16);
                    var tag = BinaryPrimitives.ReadUInt32BigEndian(record);
                    if (tag == 0x44534947)
                        continue;

                    var tableOffset = BinaryPrimitives.ReadUInt32BigEndian(record.Slice(8, 4));
                    var tableLength = BinaryPrimitives.ReadUInt32BigEndian(record.Slice(12, 4));
                    if ((ulong)tableOffset + tableLength > (ulong)bytes.Length)
                        return null;

                    if (tag == 0x68656164 && (tableLength < 12 || ++headCount > 1))
                        return null;

                    outputTables++;
                    outputSize += 16 + (((long)tableLength + 3) & ~3L);
                    if (outputSize > int.MaxValue)
                        return null;
                }

                if (headCount != 1)
                    return null;

                var output = new byte[(int)outputSize];
                BinaryPrimitives.WriteUInt32BigEndian(output, version);
                BinaryPrimitives.WriteUInt16BigEndian(output.AsSpan(4, 2), (ushort)outputTables);
                // Example with 5 kept tables: searchRange goes 16, 32, 64, stopping once it
                // exceeds 40, so it is 64 with maxPower 2, and the last field is 5 * 16 - 64 = 16.
                // With 1 table the values are 16, 0 and 0.
                var maxPower = 0;
                var searchRange = 16;
                while (searchRange <= outputTables * 8)
                {
                    searchRange *= 2;
                    maxPower++;
                }
                BinaryPrimitives.WriteUInt16BigEndian(output.AsSpan(6, 2), (ushort)searchRange);
                BinaryPrimitives.WriteUInt16BigEndian(output.AsSpan(8, 2), (ushort)maxPower);
                BinaryPrimitives.WriteUInt16BigEndian(output.AsSpan(10, 2), (ushort)(outputTables * 16 - searchRange));

                var recordPosition = 12;
                var tablePosition = 12 + outputTables * 16;
                var headTablePosition = 0;
                // The second pass uses the same skip rule as the first, so the records written
                // here match outputTables and the computed size. A fresh byte array is all zeros,
                // so the padding after each table is zero and counts as nothing in the checksums.
                for (var i = 0; i < tableCount; i++)
                {
                    var record = tableDirectory.Slice(i * 16, 16);
                    var tag = BinaryPrimitives.ReadUInt32BigEndian(record);
                    if (tag == 0x44534947)
                        continue;

                    var tableOffset = (int)BinaryPrimitives.ReadUInt32BigEndian(record.Slice(8, 4));
                    var tableLength = (int)BinaryPrimitives.ReadUInt32BigEndian(record.Slice(12, 4));
                    var paddedLength = (tableLength + 3) & ~3;
                    bytes.Slice(tableOffset, tableLength).CopyTo(output.AsSpan(tablePosition));
                    if (tag == 0x68656164)
                    {
                        headTablePosition = tablePosition;
                        // These four bytes are zeroed before this table's checksum and the
                        // whole-output sum are taken. That keeps the final adjustment independent
                        // of the value copied in from the source.
                        output.AsSpan(headTablePosition + 8, 4).Clear();
                    }

                    // The copied record keeps its tag and length; the checksum and offset fields
                    // are overwritten to match the new layout.
                    record.CopyTo(output.AsSpan(recordPosition));
                    BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(recordPosition + 4, 4), CalculateChecksum(output.AsSpan(tablePosition, paddedLength)));
                    BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(recordPosition + 8, 4), (uint)tablePosition);
                    recordPosition += 16;
                    tablePosition += paddedLength;
                }

                // Runs after every table is written because the adjustment depends on the whole
                // output; headCount == 1 guarantees headTablePosition was set.
                BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(headTablePosition + 8, 4), 0xB1B0AFBA - CalculateChecksum(output));
                // Writing the constant minus the sum makes the 32-bit word sum of the whole output
                // equal 0xB1B0AFBA.
                return SKData.CreateCopy(output);
            }

            /// <summary>
            /// Sums big-endian 32-bit words with wraparound. Callers pass lengths that are
            /// multiples of 4, which holds for padded tables and for the whole output, so the last
            /// read never runs past the span.
            /// </summary>
            private static uint CalculateChecksum(ReadOnlySpan<byte> bytes)
            {
                uint sum = 0;
                for (var i = 0; i < bytes.Length; i += 4)
                {
                    sum += BinaryPrimitives.ReadUInt32BigEndian(bytes.Slice(i, 4));
                }

                return sum;
            }
        }

        /// <summary>
        /// Default family names and generic families are honored only when running in a browser.
        /// </summary>
        public AvaloniaTypefaceProvider()
            : this(OperatingSystem.IsBrowser())
        {
        }

        /// <summary>
        /// When false, empty, "Default" and generic family names are skipped instead of mapped to
        /// FontFamily.Default.
        /// </summary>
        public bool UseDefaultFontFallback { get; }

        public AvaloniaTypefaceProvider(bool useDefaultFontFallback)
        {
            UseDefaultFontFallback = useDefaultFontFallback;
        }

        /// <summary>
        /// Characters stripped from each family so quoted CSS names such as 'My Font' match
        /// unquoted names.
        /// </summary>
        private static readonly char[] s_familyTrim = new[] { '\'', '"' };

        /// <summary>
        /// Tries each listed family in order and returns the first typeface built, or null if none
        /// resolves. Exceptions accepted by IsRecoverableFontException are logged at Debug level
        /// and move on to the next family; any other exception propagates to the caller.
        /// </summary>
        public SKTypeface? FromFamilyName(string fontFamily, SKFontStyleWeight fontWeight, SKFontStyleWidth fontWidth, SKFontStyleSlant fontStyle)
        {
            foreach (var family in EnumerateFamilies(fontFamily))
            {
                try
                {
                    var isDefaultFamily = string.IsNullOrWhiteSpace(family) || IsGenericFamily(family);
                    if (isDefaultFamily && !UseDefaultFontFallback)
                        continue;

                    var fontManager = FontManager.Current;
                    var avaloniaFontFamily = isDefaultFamily ? FontFamily.Default : new FontFamily(family);
                    var avaloniaFontStyle = fontStyle switch
                    {
                        SKFontStyleSlant.Italic => FontStyle.Italic,
                        SKFontStyleSlant.Oblique => FontStyle.Oblique,
                        _ => FontStyle.Normal,
                    };
                    // These casts keep the numeric value of the Skia enum, such as 700 for a bold
                    // weight.
                    var avaloniaFontWeight = (FontWeight)fontWeight;
                    var avaloniaFontStretch = (FontStretch)fontWidth;

                    // For an explicitly named family, a family of the form "fonts:<escaped
                    // name>#<name>" is tried first. For "My Font" that is
                    // "fonts:My%20Font#My%20Font". Only a result whose names match the request is
                    // accepted.
                    if (!isDefaultFamily && avaloniaFontFamily.Key is null && avaloniaFontFamily.Name != "$Default")
                    {
                        try
                        {
                            var collectionUri = new Uri($"fonts:{Uri.EscapeDataString(avaloniaFontFamily.Name)}", UriKind.Absolute);
                            var collectionFamily = new FontFamily($"{collectionUri.AbsoluteUri}#{avaloniaFontFamily.Name}");
                            if (fontManager.TryGetGlyphTypeface(
                                    new Typeface(collectionFamily, avaloniaFontStyle, avaloniaFontWeight, avaloniaFontStretch),
                                    out var collectionGlyphTypeface)
                                && MatchesFamily(collectionGlyphTypeface, avaloniaFontFamily.Name))
                            {
                                var collectionTypeface = _fontData
                                    .GetValue(collectionGlyphTypeface, _ => new FontData())
                                    .CreateTypeface(collectionGlyphTypeface);
                                if (collectionTypeface is not null)
                                    return collectionTypeface;
                            }
                        }
                        catch (Exception ex) when (IsRecoverableFontException(ex))
                        {
                            Avalonia.Logging.Logger.TryGet(Avalonia.Logging.LogEventLevel.Debug, "Fonts")?
                                .Log(this, "Unable to resolve SVG font collection {FontFamily}: {Error}", family, ex.Message);
                        }
                    }

                    var typeface = new Typeface(
                        avaloniaFontFamily,
                        avaloniaFontStyle,
                        avaloniaFontWeight,
                        avaloniaFontStretch);

                    if (!fontManager.TryGetGlyphTypeface(typeface, out var glyphTypeface))
                        continue;

                    // The family-name check rejects glyph typefaces that FontManager returned for
                    // a different family, so the next listed family gets a chance instead of a
                    // substitute.
                    if (!isDefaultFamily && avaloniaFontFamily.Key is null && avaloniaFontFamily.Name != "$Default" && !MatchesFamily(glyphTypeface, avaloniaFontFamily.Name))
                        continue;

                    var skTypeface = _fontData
                        .GetValue(glyphTypeface, _ => new FontData())
                        .CreateTypeface(glyphTypeface);

                    if (skTypeface is not null)
                        return skTypeface;
                }
                catch (Exception ex) when (IsRecoverableFontException(ex))
                {
                    Avalonia.Logging.Logger.TryGet(Avalonia.Logging.LogEventLevel.Debug, "Fonts")?
                        .Log(this, "Unable to resolve SVG font {FontFamily}: {Error}", family, ex.Message);
                }
            }

            return null;
        }

        private static bool IsRecoverableFontException(Exception exception)
        {
            return exception is InvalidOperationException or ArgumentException or IOException or NotSupportedException or FormatException;
        }

        /// <summary>
        /// A null or blank input yields one empty string, which FromFamilyName treats as the
        /// default family. For "'My Font', serif" it yields "My Font" and then "serif". Entries
        /// that become empty after trimming, as in "a,,b", are dropped.
        /// </summary>
        private static IEnumerable<string> EnumerateFamilies(string? fontFamily)
        {
            if (string.IsNullOrWhiteSpace(fontFamily))
            {
                yield return string.Empty;
                yield break;
            }

            foreach (var part in fontFamily.Split(','))
            {
                var family = part.Trim().Trim(s_familyTrim).Trim();
                if (family.Length > 0)
                    yield return family;
            }
        }

        /// <summary>
        /// Matching is case-insensitive, so "Serif" and "SERIF" also count as generic.
        /// </summary>
        private static bool IsGenericFamily(string family)
        {
            return family.Equals("Default", StringComparison.OrdinalIgnoreCase) ||
                   family.Equals("serif", StringComparison.OrdinalIgnoreCase) ||
                   family.Equals("sans-serif", StringComparison.OrdinalIgnoreCase) ||
                   family.Equals("monospace", StringComparison.OrdinalIgnoreCase) ||
                   family.Equals("cursive", StringComparison.OrdinalIgnoreCase) ||
                   family.Equals("fantasy", StringComparison.OrdinalIgnoreCase) ||
                   family.Equals("system-ui", StringComparison.OrdinalIgnoreCase) ||
                   family.Equals("ui-serif", StringComparison.OrdinalIgnoreCase) ||
                   family.Equals("ui-sans-serif", StringComparison.OrdinalIgnoreCase) ||
                   family.Equals("ui-monospace", StringComparison.OrdinalIgnoreCase) ||
                   family.Equals("ui-rounded", StringComparison.OrdinalIgnoreCase) ||
                   family.Equals("math", StringComparison.OrdinalIgnoreCase) ||
                   family.Equals("fangsong", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Compares the requested name case-insensitively with the glyph typeface's family,
        /// typographic and platform names, then with every entry of FamilyNames.
        /// </summary>
        private static bool MatchesFamily(GlyphTypeface glyphTypeface, string family)
        {
            if (family.Equals(glyphTypeface.FamilyName, StringComparison.OrdinalIgnoreCase) ||
                family.Equals(glyphTypeface.TypographicFamilyName, StringComparison.OrdinalIgnoreCase) ||
                family.Equals(glyphTypeface.PlatformTypeface.FamilyName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            foreach (var value in glyphTypeface.FamilyNames.Values)
            {
                if (family.Equals(value, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }
    }
}
