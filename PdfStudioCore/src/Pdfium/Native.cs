using System.Runtime.InteropServices;

namespace PdfStudio.Core.Pdfium;

/// <summary>P/Invoke-deklarationer för PDFium (libpdfium.so / pdfium.dll). C:s <c>unsigned long</c> är 32 bitar i
/// Windows och 64 i Linux: parametrar av den typen går som <see cref="CULong"/>, returvärden läses som uint.</summary>
internal static class Native
{
    /// <summary>
    /// The name has no extension or prefix; the runtime looks for pdfium.dll on Windows and
    /// libpdfium.so on Linux.
    /// </summary>
    private const string Lib = "pdfium";

    /// <summary>PDFium är inte trådsäkert; alla anrop sker under detta lås.</summary>
    public static readonly object Sync = new();
    private static bool _initialized;

    /// <summary>
    /// Can be called any number of times. FPDF_InitLibrary runs once per process, and _initialized
    /// is read and written only under Sync.
    /// </summary>
    public static void EnsureInitialized()
    {
        lock (Sync)
        {
            if (_initialized) return;
            FPDF_InitLibrary();
            _initialized = true;
        }
    }

    /// <summary>
    /// These are codes from FPDF_GetLastError after a failed load. FPDF_ERR_PASSWORD covers both a
    /// missing and a wrong password.
    /// </summary>
    public const uint FPDF_ERR_FILE = 2, FPDF_ERR_FORMAT = 3, FPDF_ERR_PASSWORD = 4, FPDF_ERR_PAGE = 6;
    public const int FPDFBitmap_BGRA = 4;
    public const int FPDF_ANNOT = 0x01, FPDF_LCD_TEXT = 0x02, FPDF_PRINTING = 0x800;

    /// <summary>
    /// Field order mirrors the C struct (left, top, right, bottom); reordering it scrambles the out
    /// value of FPDFText_GetLooseCharBox.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FS_RECTF { public float Left, Top, Right, Bottom; }

    [DllImport(Lib)] private static extern void FPDF_InitLibrary();
    /// <summary>
    /// PDFium reads from data for as long as the document is open, so the buffer must stay pinned
    /// and alive until FPDF_CloseDocument. LPStr sends the password in the ANSI code page on
    /// Windows and as UTF-8 elsewhere.
    /// </summary>
    [DllImport(Lib)] public static extern nint FPDF_LoadMemDocument64(nint data, nuint size, [MarshalAs(UnmanagedType.LPStr)] string? password);
    [DllImport(Lib)] public static extern uint FPDF_GetLastError();
    [DllImport(Lib)] public static extern int FPDF_GetPageCount(nint doc);
    [DllImport(Lib)] public static extern void FPDF_CloseDocument(nint doc);
    [DllImport(Lib)] public static extern nint FPDFDOC_InitFormFillEnvironment(nint doc, nint formInfo);
    [DllImport(Lib)] public static extern void FPDFDOC_ExitFormFillEnvironment(nint form);

    [DllImport(Lib)] public static extern nint FPDFBookmark_GetFirstChild(nint doc, nint bookmark);
    [DllImport(Lib)] public static extern nint FPDFBookmark_GetNextSibling(nint doc, nint bookmark);
    /// <summary>
    /// Length and result are byte counts of UTF-16LE text, including the terminator. A call with
    /// length 0 returns the size needed.
    /// </summary>
    [DllImport(Lib, EntryPoint = "FPDFBookmark_GetTitle")] private static extern CULong BookmarkTitle(nint bookmark, nint buffer, CULong length);
    public static uint FPDFBookmark_GetTitle(nint bookmark, nint buffer, uint length) =>
        (uint)BookmarkTitle(bookmark, buffer, new CULong(length)).Value;
    [DllImport(Lib)] public static extern nint FPDFBookmark_GetDest(nint doc, nint bookmark);
    [DllImport(Lib)] public static extern nint FPDFBookmark_GetAction(nint bookmark);
    [DllImport(Lib)] public static extern nint FPDFAction_GetDest(nint doc, nint action);
    [DllImport(Lib)] public static extern int FPDFDest_GetDestPageIndex(nint doc, nint dest);
    /// <summary>
    /// Same buffer rules as the bookmark title: UTF-16LE text, byte counts, and length 0 asks for
    /// the size.
    /// </summary>
    [DllImport(Lib, EntryPoint = "FPDF_GetMetaText")] private static extern CULong MetaText(nint doc, [MarshalAs(UnmanagedType.LPStr)] string tag, nint buffer, CULong length);
    public static uint FPDF_GetMetaText(nint doc, string tag, nint buffer, uint length) =>
        (uint)MetaText(doc, tag, buffer, new CULong(length)).Value;

    [DllImport(Lib)] public static extern nint FPDF_LoadPage(nint doc, int index);
    [DllImport(Lib)] public static extern void FPDF_ClosePage(nint page);
    [DllImport(Lib)] public static extern float FPDF_GetPageWidthF(nint page);
    [DllImport(Lib)] public static extern float FPDF_GetPageHeightF(nint page);
    [DllImport(Lib)] public static extern int FPDFPage_GetRotation(nint page);
    /// <summary>
    /// Start, size and rotate must match the values the page was rendered with, or the device point
    /// will not land on the bitmap.
    /// </summary>
    [DllImport(Lib)] public static extern int FPDF_PageToDevice(nint page, int startX, int startY, int sizeX, int sizeY, int rotate,
        double pageX, double pageY, out int deviceX, out int deviceY);

    /// <summary>
    /// With firstScan 0 PDFium allocates the pixels; otherwise it draws into the caller's buffer
    /// using that stride.
    /// </summary>
    [DllImport(Lib)] public static extern nint FPDFBitmap_CreateEx(int width, int height, int format, nint firstScan, int stride);
    /// <summary>
    /// The colour is 0xAARRGGBB.
    /// </summary>
    [DllImport(Lib, EntryPoint = "FPDFBitmap_FillRect")] private static extern int BitmapFillRect(nint bitmap, int left, int top, int width, int height, CULong color);
    public static void FPDFBitmap_FillRect(nint bitmap, int left, int top, int width, int height, uint color) =>
        BitmapFillRect(bitmap, left, top, width, height, new CULong(color));
    [DllImport(Lib)] public static extern void FPDFBitmap_Destroy(nint bitmap);
    [DllImport(Lib)] public static extern void FPDF_RenderPageBitmap(nint bitmap, nint page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);
    /// <summary>
    /// When a form environment exists, follow each FPDF_LoadPage with FORM_OnAfterLoadPage, and
    /// call FORM_OnBeforeClosePage before FPDF_ClosePage.
    /// </summary>
    [DllImport(Lib)] public static extern void FORM_OnAfterLoadPage(nint page, nint form);
    [DllImport(Lib)] public static extern void FORM_OnBeforeClosePage(nint page, nint form);
    /// <summary>
    /// Paints form fields over what FPDF_RenderPageBitmap drew, so it must come after it.
    /// </summary>
    [DllImport(Lib)] public static extern void FPDF_FFLDraw(nint form, nint bitmap, nint page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);

    [DllImport(Lib)] public static extern nint FPDFText_LoadPage(nint page);
    [DllImport(Lib)] public static extern void FPDFText_ClosePage(nint textPage);
    [DllImport(Lib)] public static extern int FPDFText_CountChars(nint textPage);
    [DllImport(Lib)] public static extern uint FPDFText_GetUnicode(nint textPage, int index);
    [DllImport(Lib)] public static extern int FPDFText_IsGenerated(nint textPage, int index);
    [DllImport(Lib)] public static extern int FPDFText_GetLooseCharBox(nint textPage, int index, out FS_RECTF rect);
    [DllImport(Lib)] public static extern int FPDFText_GetCharBox(nint textPage, int index, out double left, out double right, out double bottom, out double top);
    [DllImport(Lib)] public static extern int FPDFText_GetCharOrigin(nint textPage, int index, out double x, out double y);
    [DllImport(Lib)] public static extern double FPDFText_GetFontSize(nint textPage, int index);
    [DllImport(Lib)] public static extern float FPDFText_GetCharAngle(nint textPage, int index);
}
