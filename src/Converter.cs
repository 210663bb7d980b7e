/*
 * Picks the conversion for one source file from its kind and the requested extension, and returns
 * the output path the chosen helper reports. Switch arms are tried top to bottom, so the pdf, heic
 * and svg image targets are caught before the general media arm. Any kind not listed is packed
 * into an archive.
 */
using System.IO;
using static Talmemex.S;

namespace Talmemex;

/// <summary>Runs one conversion. Everything happens locally; nothing is uploaded.</summary>
internal static class Converter
{
    public static string Run(string src, Kind kind, string ext) => kind switch
    {
        Kind.Image when ext == "pdf" => Images.MakePdf([src], Media.Unique(Path.GetDirectoryName(src)!, Path.GetFileNameWithoutExtension(src), "pdf")),
        Kind.Image when ext == "heic" => HeicFrom(src),
        Kind.Image when ext == "svg" => Images.ToSvg(src, Media.Unique(Path.GetDirectoryName(src)!, Path.GetFileNameWithoutExtension(src), "svg")),
        Kind.Image or Kind.Video or Kind.Audio => Media.ConvertMedia(src, kind, ext),
        Kind.Pdf      => Docs.ConvertPdf(src, ext),
        Kind.Document => Docs.ConvertDocument(src, ext),
        Kind.Subtitle => Docs.ConvertSubtitle(src, ext),
        Kind.Archive  => ext == "extract" ? Archives.Extract(src) : Archives.Repack(src, ext),
        _             => Archives.Make([src], ext),
    };

    /// <summary>
    /// Takes its output name from Media.Unique in the source's folder, writes to it, then returns
    /// that same path.
    /// </summary>
    private static string HeicFrom(string src)
    {
        string output = Media.Unique(Path.GetDirectoryName(src)!, Path.GetFileNameWithoutExtension(src), "heic");
        Heic.Write(src, output, 82);
        return output;
    }
}
