/*
 * Enumerations for file kinds, player modes, annotation shapes and tools; WheelWindow receives a
 * kind's tools from Catalog and lays them on its outer ring.
 */
namespace Talmemex;

enum Kind { Image, Video, Audio, Pdf, Document, Subtitle, Archive, Other }

enum PlayerMode { Trim, Snapshot, Bleep }

enum ShapeKind { Arrow, Box, Pen, Text }

enum Tool
{
    Compress, Trim, Crop, Speed, Mute, Split, Snapshot, Metadata, Join, Normalize, Channels, Background,
    Qr, MakePdf, Collage, SplitPdf, MergePdf, Zip, Adjust, Annotate, Redact, Bleep, Reorder,
}
