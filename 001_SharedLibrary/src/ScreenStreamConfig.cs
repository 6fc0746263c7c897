/// <summary>
/// Fixed tuning values for screen streaming: inspection uses a full 1920 by 1080 frame, shared
/// screens are scaled down, and thumbnails use lower JPEG quality at a slower interval.
/// </summary>
public static class ScreenStreamConfig
{
    public const int InspectWidth = 1920;
    public const int InspectHeight = 1080;
    public const int InspectJpegQuality = 80;
    /// <summary>
    /// A 90 ms gap between frames allows at most about 11 frames per second.
    /// </summary>
    public const int InspectFrameIntervalMs = 90;
    public const bool InspectShowCursor = true;
    public const bool InspectSkipUnchangedFrames = true;
    public const int InspectKeyframeIntervalMs = 2000;
    /// <summary>
    /// For example, a 1920 by 1080 screen becomes 1152 by 648.
    /// </summary>
    public const float ShareScaleFactor = 0.6f;
    public const int ShareJpegQuality = 80;
    public const int ShareFrameIntervalMs = 90;
    public const bool ShareSkipUnchangedFrames = true;
    public const int ShareKeyframeIntervalMs = 2000;
    public const int ThumbnailJpegQuality = 40;
    public const int ThumbnailIntervalMs = 4000;
    public const int ConsoleDecodePixelWidth = 800;
    public const int MeasureLogIntervalMs = 5000;
}
