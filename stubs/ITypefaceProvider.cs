// Stands in for the calling SVG renderer's typeface provider interface, which can't be had here:
// only the member that AvaloniaTypefaceProvider implements.
using SkiaSharp;

namespace Svg.Skia.TypefaceProviders
{
    public interface ITypefaceProvider
    {
        SKTypeface? FromFamilyName(string fontFamily, SKFontStyleWeight fontWeight, SKFontStyleWidth fontWidth, SKFontStyleSlant fontStyle);
    }
}
