/*
 * Turns English interface keys into Arabic text when Arabic is active, and otherwise returns the
 * key unchanged. A built-in table is checked first. After that comes a table parsed once, on
 * demand, from the embedded "ar.strings" resource, with its printf-style placeholders rewritten
 * into .NET composite format. F runs the result through string.Format, so a key and its
 * translation must use the same placeholder indices.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Talmemex;

/// <summary>Interface text. English is the literal key; Arabic is a table lookup, with a fallback to English.</summary>
internal static class S
{
    /// <summary>
    /// This is read on every access, so a change to Settings.Current.Language applies to the next
    /// lookup. Any value other than "ar" or "en", including null, defers to the current UI culture.
    /// </summary>
    public static bool Arabic => Settings.Current.Language switch
    {
        "ar" => true,
        "en" => false,
        _ => System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ar",
    };

    /// <summary>
    /// Ar wins over the resource table for the same key. When Arabic is off, or Ar already has the
    /// key, Mac.Value is never touched and the resource is never parsed.
    /// </summary>
    public static string T(string key)
        => Arabic && (Ar.TryGetValue(key, out var a) || Mac.Value.TryGetValue(key, out a)) ? a : key;

    // The same table the macOS build uses, shipped as an embedded resource.
    private static readonly Lazy<Dictionary<string, string>> Mac = new(() =>
    {
        // If the resource is absent, an empty table is returned and every lookup falls back to
        // English. Lazy caches that empty result, so loading is not retried.
        var t = new Dictionary<string, string>();
        using var s = typeof(S).Assembly.GetManifestResourceStream("ar.strings");
        if (s is null) return t;
        // Only lines shaped like "key" = "value"; match, with backslash escapes allowed inside the
        // quotes. Any other line is skipped. A later duplicate key overwrites an earlier one. Keys
        // go through the same Unescape and Fmt as values, so "%d files" in the resource becomes
        // "{0} files" and matches the key T is called with.
        foreach (Match m in Regex.Matches(new StreamReader(s).ReadToEnd(),
                     @"^\s*""((?:[^""\\]|\\.)*)""\s*=\s*""((?:[^""\\]|\\.)*)""\s*;", RegexOptions.Multiline))
            t[Fmt(Unescape(m.Groups[1].Value))] = Fmt(Unescape(m.Groups[2].Value));
        return t;
    });

    /// <summary>
    /// Each escape is read once, left to right, so a doubled backslash followed by n stays a
    /// backslash and n.
    /// </summary>
    private static string Unescape(string s) => Regex.Replace(s, @"\\([n""\\])", m => m.Groups[1].Value == "n" ? "\n" : m.Groups[1].Value);

    // C-printf placeholders -> .NET, padding zeros (%02d) and decimals (%.1f) preserved.
    private static string Fmt(string s)
    {
        // Unnumbered placeholders take 0, 1, 2 in order through next. A positional one such as
        // %2$@ becomes {1} and does not advance next.
        int next = 0;
        // Literal braces are doubled first so string.Format keeps them. Trace of "%02d of %.1f%%":
        // %02d has width "02", which starts with 0, so it becomes {0:00}. %.1f has precision ".1",
        // giving {1:0.0}. %% becomes "%". The result is "{0:00} of {1:0.0}%". A width without a
        // leading zero, as in %5d, is dropped and gives plain {0}; %@, %s and %g also give a plain
        // index.
        return Regex.Replace(s.Replace("{", "{{").Replace("}", "}}"),
            @"%(\d+\$)?(0?\d*)(\.\d+)?([@dfgs%])",
            m => m.Groups[4].Value == "%" ? "%"
                : "{" + (m.Groups[1].Success ? int.Parse(m.Groups[1].Value.TrimEnd('$')) - 1 : next++)
                       + (m.Groups[4].Value == "d" && m.Groups[2].Value.StartsWith("0") ? ":" + new string('0', int.Parse(m.Groups[2].Value))
                       : m.Groups[4].Value == "f" && m.Groups[3].Success ? ":0." + new string('0', int.Parse(m.Groups[3].Value[1..])) : "")
                       + "}");
    }

    /// <summary>
    /// Formatting happens after translation, so the Arabic text may place {0} anywhere. F("{0}
    /// files", 3) gives "3 files" in English. A placeholder index beyond the supplied args makes
    /// string.Format throw FormatException.
    /// </summary>
    public static string F(string key, params object[] args) => string.Format(T(key), args);

    /// <summary>
    /// Keys must equal the exact English strings passed to T, including curly apostrophes, ellipsis
    /// characters, em dashes and embedded \n. A key typed with a straight apostrophe would miss and
    /// fall through to the resource table or to English. Each translation keeps the same {n}
    /// indices as its key.
    /// </summary>
    private static readonly Dictionary<string, string> Ar = new()
    {
        ["Drag a file, then hold Shift"] = "اسحب ملفًا ثم اضغط Shift",
        ["How to Use"] = "طريقة الاستخدام",
        ["Start with Windows"] = "التشغيل مع بدء ويندوز",
        ["Tick Sound"] = "صوت النقرة",
        ["Language"] = "اللغة",
        ["System Default"] = "لغة الجهاز",
        ["Open-Source Licenses"] = "تراخيص المصادر المفتوحة",
        ["Quit"] = "إنهاء",
        ["Orange"] = "برتقالة",
        ["Orange is running"] = "«برتقالة» يعمل الآن",
        ["Drag any file in File Explorer, then hold Shift to open the wheel."] = "اسحب أي ملف في مستكشف الملفات، ثم اضغط Shift لتظهر الدائرة.",
        ["How to use Orange"] = "طريقة استخدام «برتقالة»",
        ["1. Drag one or more files in File Explorer.\n2. While dragging, hold Shift and a wheel appears around the pointer.\n3. Drop the file on what you want. The result is saved right next to the original.\n\nEverything happens on your PC. No file is ever uploaded."]
            = "1. اسحب ملفًا أو أكثر في مستكشف الملفات.\n2. أثناء السحب اضغط Shift، فتظهر دائرة حول المؤشر.\n3. أفلت الملف على ما تريد، فيُحفظ الناتج بجانب الأصل.\n\nكل شيء يحدث على جهازك، ولا يُرفع أي ملف.",
        ["Compress"] = "ضغط",
        ["Mute"] = "كتم الصوت",
        ["Normalize"] = "موازنة",
        ["Metadata"] = "البيانات",
        ["ZIP"] = "ZIP",
        ["compressed"] = "مضغوط",
        ["muted"] = "بلا صوت",
        ["normalized"] = "موازن",
        ["clean"] = "نظيف",
        ["Archive"] = "أرشيف",
        ["{0} files"] = "ملفات: {0}",
        ["Folder"] = "مجلد",
        ["Done"] = "تم",
        ["Saved next to the original."] = "حُفظ بجانب الملف الأصلي.",
        ["Saved {0} files next to the originals."] = "حُفظت الملفات بجانب الأصل ({0}).",
        ["Couldn’t finish"] = "تعذّر الإكمال",
        ["Working…"] = "جارٍ العمل…",
        ["Unsupported format"] = "صيغة غير مدعومة",
        ["Processing failed"] = "تعذّرت المعالجة",
        ["ffmpeg is missing next to the app"] = "أداة ffmpeg غير موجودة بجانب التطبيق",
        ["This file is already well compressed"] = "هذا الملف مضغوط جيدًا من قبل",
        ["Copy"] = "نسخ",
        ["OK"] = "حسنًا",
        ["Crop image"] = "قص الصورة",
        ["Bleep — {0}"] = "صفير — {0}",
        ["Times to bleep, like 0:05-0:07, 1:10-1:12"] = "الأوقات التي تريد إخفاءها بالصفير، مثل 0:05-0:07، 1:10-1:12",
        ["Reorder — {0}"] = "ترتيب الصفحات — {0}",
        ["Page order (this PDF has {0} pages). Leave out pages to delete them."] = "اكتب ترتيب الصفحات (في الملف {0} صفحات). الصفحة التي لا تذكرها تُحذف. مثال: 3،1،2 أو 1-5",
        ["No valid page numbers were given"] = "لم تُكتب أرقام صفحات صحيحة",
        ["Microsoft Print to PDF is not available on this PC"] = "طابعة Microsoft Print to PDF غير موجودة في هذا الجهاز",
        ["Couldn’t create the PDF"] = "تعذّر إنشاء ملف PDF",
        ["This PDF has no text (it may be scanned)"] = "لا يوجد نص في هذا الملف (قد يكون صورًا ممسوحة)",
        ["Couldn’t extract this archive"] = "تعذّر فك هذا الأرشيف",
        ["Couldn’t read the document"] = "تعذّرت قراءة المستند",
        ["Couldn’t open {0}"] = "تعذّر فتح {0}",
        ["No QR code found"] = "لم يُعثر على رمز QR",
        ["Make sure the code is clear and not too small."] = "تأكد أن الرمز واضح وليس صغيرًا جدًّا.",
        ["QR code"] = "رمز QR",
        ["Hide Icon"] = "إخفاء الأيقونة",
        ["Open Orange again from the Start menu to bring the icon back. The wheel keeps working."] = "افتح «برتقالة» مرة أخرى من قائمة ابدأ لتعود الأيقونة. والدائرة تبقى تعمل.",
        ["Install Orange?"] = "تثبيت «برتقالة»؟",
        ["It will be copied to your programs folder and added to the Start menu, so it can update itself."] = "سيُنسخ إلى مجلد البرامج ويُضاف إلى قائمة ابدأ، فيحدّث نفسه تلقائيًّا.",
        ["Install"] = "تثبيت",
        ["Not Now"] = "ليس الآن",
        ["You’re up to date."] = "لديك أحدث نسخة.",
        ["Orange {0} is the newest version."] = "«برتقالة» {0} هي أحدث نسخة.",
        ["Orange {0} is available"] = "نسخة جديدة من «برتقالة» متاحة: {0}",
        ["Install Update"] = "تثبيت التحديث",
        ["Later"] = "لاحقًا",
        ["The update file failed its signature check, so it was not installed."] = "ملف التحديث لم يجتز فحص التوقيع، فلم يُثبَّت.",
        ["Couldn’t check for updates"] = "تعذّر البحث عن تحديثات",
        ["The background model is missing next to the app"] = "نموذج إزالة الخلفية غير موجود بجانب التطبيق",
        ["Set Start"] = "البداية هنا",
        ["Set End"] = "النهاية هنا",
        ["From {0} to {1}"] = "من {0} إلى {1}",
    };
}
