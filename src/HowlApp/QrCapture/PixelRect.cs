namespace HowlApp.QrCapture;

/// <summary>A rectangle of physical screen pixels (virtual-screen coordinates).</summary>
internal readonly record struct PixelRect(int X, int Y, int Width, int Height)
{
    /// <summary>Refuses an empty selection or one that is not wholly on the desktop it was made on.</summary>
    internal void Validate(PixelRect bounds)
    {
        // Sums are widened to long so that X + Width near int.MaxValue cannot wrap negative and
        // pass the check.
        if (Width <= 0 || Height <= 0 || X < bounds.X || Y < bounds.Y
            || (long)X + Width > (long)bounds.X + bounds.Width
            || (long)Y + Height > (long)bounds.Y + bounds.Height)
            throw new QrImportException("qr_screen_unavailable");
    }
}
