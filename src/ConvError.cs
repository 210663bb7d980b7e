namespace Talmemex;

/// <summary>
/// A conversion or tool failure worded for the user: an English key of S's table, shown in the
/// current language, or ffmpeg's own last line, which S.T leaves as it is.
/// </summary>
internal sealed class ConvError(string key) : Exception(S.T(key));
