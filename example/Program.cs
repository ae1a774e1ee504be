/*
 * Sets up a headless Avalonia app with Skia and the Inter font. It then treats every command-line
 * argument that is not a flag as a font-family list and prints the typeface that
 * AvaloniaTypefaceProvider returns for it, or "no typeface". The provider must only be used after
 * this setup.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Svg.Skia;
using SkiaSharp;
using Svg.Skia.TypefaceProviders;

// Does the SVG renderer's part: asks the provider for a typeface for each CSS font-family list.
AppBuilder.Configure<Application>()
    .UseSkia()
    .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
    .WithInterFont()
    .SetupWithoutStarting();

// With --fallback the constructor gets true; the tests show that only then do generic names like
// "serif" and an empty list resolve.
ITypefaceProvider provider = args.Contains("--fallback") ? new AvaloniaTypefaceProvider(true) : new AvaloniaTypefaceProvider();
var weight = args.Contains("--bold") ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal;
var slant = args.Contains("--italic") ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright;

// Flags may appear anywhere; every other argument, even an empty one, is passed whole as a list,
// e.g. "Foo, DejaVu Sans".
foreach (var fontFamily in args.Where(a => a is not ("--fallback" or "--bold" or "--italic")))
{
    // Each call returns its own instance, so disposing it at the end of the iteration leaves later
    // lookups unaffected.
    using var typeface = provider.FromFamilyName(fontFamily, weight, SKFontStyleWidth.Normal, slant);
    Console.WriteLine(typeface is null
        ? $"{fontFamily} -> no typeface"
        : $"{fontFamily} -> {typeface.FamilyName} {typeface.FontWeight} {typeface.FontWidth} {typeface.FontSlant}");
}
