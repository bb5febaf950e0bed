using System.Drawing;

namespace ObraRex.Spike001;

/// <summary>
/// Bounds are in image pixels, and empty when the engine gives no position.
/// </summary>
public sealed record OcrTextLine(string Text, Rectangle Bounds);
