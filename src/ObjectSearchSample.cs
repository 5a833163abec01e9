/*
 * Immutable value record for one search sample: its size, TemplateRgb bytes, Mask, grid size and a
 * ByColor target with tolerance.
 */
namespace EvvoVio.Core;

public readonly record struct ObjectSearchSample(
    string Id,
    int Width,
    int Height,
    byte[] TemplateRgb,
    int DeadW,
    int DeadH,
    bool ByColor,
    byte ColorR,
    byte ColorG,
    byte ColorB,
    int ColorTolerance,
    byte[] Mask,
    int GridW,
    int GridH,
    int ColorHint = 0,
    int ColorHintX = -1,
    int ColorHintY = -1);
