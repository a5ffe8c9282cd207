using System.Collections.Generic;
using PdfStudio.Core.Pdfium;

namespace PdfStudio.Core;

/// <summary>En träff i dokumentet.</summary>
public sealed record SearchHit(string PageId, int PageIndex, List<PdfRect> Rects,
                               TextMatch Match, string Before, string Text, string After);
