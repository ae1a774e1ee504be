/*
 * Tests AvaloniaTypefaceProvider in a headless Avalonia app that the static constructor sets up
 * once. Most tests go through Resolve, which asks for normal weight and width with upright slant.
 * They cover which entry of a list wins, separate instances per call, the need for fallback on
 * generic or empty names, and reading out a single face from a collection file.
 */
using System;
using System.Buffers.Binary;
using Avalonia;
using Avalonia.Headless;
using SkiaSharp;
using Svg.Skia.TypefaceProviders;
using Xunit;

namespace Avalonia.Svg.Skia.Tests
{
    public class AvaloniaTypefaceProviderTests
    {
        /// <summary>
        /// Runs once before any test; the provider needs this setup, and WithInterFont is what
        /// makes "Inter" resolvable in the Inter test.
        /// </summary>
        static AvaloniaTypefaceProviderTests()
        {
            AppBuilder.Configure<Application>()
                .UseSkia()
                .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
                .WithInterFont()
                .SetupWithoutStarting();
        }

        private static SKTypeface? Resolve(string fontFamily, bool fallback = false)
        {
            ITypefaceProvider provider = new AvaloniaTypefaceProvider(fallback);
            return provider.FromFamilyName(fontFamily, SKFontStyleWeight.Normal, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright);
        }

        [Fact]
        public void FirstLoadableFamilyOfTheListWins()
        {
            // Entries are trimmed, unquoted, and empty ones are skipped; 'Nope' fails, so "DejaVu
            // Serif" wins before "DejaVu Sans" is tried.
            using (var typeface = Resolve(" 'Nope' ,, \"DejaVu Serif\" , DejaVu Sans"))
                Assert.Equal("DejaVu Serif", typeface?.FamilyName);

            // An unknown family without fallback gives null rather than a default face.
            Assert.Null(Resolve("Nope"));

            ITypefaceProvider provider = new AvaloniaTypefaceProvider(false);
            var first = provider.FromFamilyName("DejaVu Sans", SKFontStyleWeight.Normal, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright);
            using var second = provider.FromFamilyName("DejaVu Sans", SKFontStyleWeight.Normal, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright);
            Assert.NotNull(first);
            // Two calls give distinct objects: disposing the first leaves the second usable,
            // checked by its nonzero glyph id for 'A'.
            Assert.NotSame(first, second);
            first!.Dispose();
            Assert.Equal("DejaVu Sans", second?.FamilyName);
            Assert.True(second!.GetGlyph('A') != 0);
        }

        [Fact]
        public void GenericAndEmptyFamiliesNeedDefaultFontFallback()
        {
            // A generic name and an empty list resolve only when fallback is on.
            foreach (var family in new[] { "serif", "" })
            {
                Assert.Null(Resolve(family, fallback: false));
                using var typeface = Resolve(family, fallback: true);
                Assert.NotNull(typeface);
            }
        }

        [Fact]
        public void FontCollectionRegisteredUnderFontsKeyResolves()
        {
            using var typeface = Resolve("Inter");
            Assert.Equal("Inter", typeface?.FamilyName);
        }

        [Fact]
        public void FaceOfCollectionFileIsCopiedOutAsStandaloneFont()
        {
            using var typeface = Resolve("WenQuanYi Micro Hei Mono");
            Assert.Equal("WenQuanYi Micro Hei Mono", typeface?.FamilyName);

            using var stream = typeface!.OpenStream();
            var bytes = new byte[stream.Length];
            // Read must return the whole stream in one call.
            Assert.Equal(bytes.Length, stream.Read(bytes, bytes.Length));
            Assert.NotEqual(0x74746366u, BinaryPrimitives.ReadUInt32BigEndian(bytes));
            // Sums every complete 4-byte big-endian word with uint wraparound, ignoring any
            // trailing 1 to 3 bytes, and compares the sum to a fixed constant.
            uint sum = 0;
            for (var i = 0; i + 4 <= bytes.Length; i += 4)
                sum += BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(i, 4));
            Assert.Equal(0xB1B0AFBAu, sum);
        }
    }
}
