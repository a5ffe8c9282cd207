/*
 * Translates the Swedish interface text to English when it is shown, instead of where each string
 * is assigned. Init fixes the language once. In English mode, Init hooks WPF's layout pass so that
 * each pass walks the visual tree of every open presentation source, skips subtrees marked
 * NoTranslate, and hands each element to Translate. Translate rewrites string titles, text,
 * headers, content, gesture text, tooltips and combo box items through T. T looks in a result
 * cache, then in the exact-literal table, then at the trimmed form, then through the compiled
 * interpolation patterns, and translates captured values recursively. Filter and the public T let
 * code outside the visual tree, such as file dialogs, use the same rules, and in Swedish mode no
 * hook exists and both return their input.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PdfStudio.App.Services;

/// <summary>
/// Translates the interface's Swedish strings to English when the language setting says English (or the setting is
/// automatic and Windows is not Swedish).
///
/// Every window's code-behind assigns Swedish literals directly to Text/Header/ToolTip/Content properties. Rather than
/// wrapping those literals in a lookup function, a single hook translates the visual tree as it lays out —
/// every Title/Text/Header/Content/ToolTip string goes through one table. Swedish remains the source language; the
/// English strings live in one place. The attached property NoTranslate opts out a subtree.
/// </summary>
public static class Loc
{
    /// <summary>The language the interface renders in — English for English, Swedish otherwise.</summary>
    public static bool IsEnglish { get; private set; }

    /// <summary>Resolves the "auto" setting against the operating system's language.</summary>
    public static string Resolve(string setting) =>
        setting is "sv" or "en" ? setting
            : CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "sv" ? "sv" : "en";

    /// <summary>
    /// Fixes the interface language for the process. Apart from the test hook, this is the only
    /// writer of IsEnglish, so every later call to T, Filter and Translate reads the decision made
    /// here.
    /// </summary>
    public static void Init(string setting)
    {
        // Example: the setting "auto" on a Windows whose UI culture is German resolves to "en", so
        // IsEnglish becomes true. The same setting on Swedish Windows resolves to "sv" and leaves
        // it false. Explicit "sv" or "en" pass through Resolve unchanged.
        IsEnglish = Resolve(setting) == "en";
        // Copies the same decision into PdfStudio.Core.Lang.English, so that flag and IsEnglish
        // agree from here on, in both the Swedish and the English case.
        PdfStudio.Core.Lang.English = IsEnglish;
        // In Swedish no hook is created, so no tree walk ever runs and the Swedish literals stay
        // exactly as the code-behind assigned them.
        if (!IsEnglish)
            return;
        // One invisible element is enough — its layout updates run the translation for the whole application.
        _layoutHook = new FrameworkElement();
        // LayoutUpdated is raised for layout changes of any element on the same dispatcher, not
        // only for this element, so a detached element is enough to see the layout passes of every
        // window. Each pass calls TranslateAll.
        _layoutHook.LayoutUpdated += (_, _) => TranslateAll();
    }

    /// <summary>
    /// The static field keeps the hook element reachable for the lifetime of the process, together
    /// with the handler attached to it.
    /// </summary>
    private static FrameworkElement? _layoutHook;

    /// <summary>
    /// Walks every root and translates its elements. A pass that is already running is not started again.
    /// </summary>
    private static bool _walking;
    /// <summary>
    /// Runs after layout passes, so a string that code-behind assigns at any time is picked up by
    /// the layout pass that follows the change. Assigning a property usually invalidates layout,
    /// which is what brings the next pass about.
    /// </summary>
    private static void TranslateAll()
    {
        // If LayoutUpdated is raised again while a walk is still in progress, the nested call
        // returns at once instead of starting a second walk over the same trees.
        if (_walking)
            return;
        // The flag is set before the walk and cleared in finally, so an exception inside the walk
        // cannot leave it stuck and block every later pass.
        _walking = true;
        // A failure on any element abandons the rest of this pass silently. The next layout pass
        // starts again from every root, so elements that were not reached get another chance then.
        try
        {
            // Each open presentation source has its own root visual. Windows, and popups such as
            // open menus and tooltips that are hosted separately, are therefore walked one by one.
            foreach (PresentationSource source in PresentationSource.CurrentSources)
                if (source.RootVisual is Visual root)
                    Walk(root);
        }
        catch { } // never let a translation hiccup take the interface down
        finally { _walking = false; }
    }

    /// <summary>Depth-first walk with an explicit stack.</summary>
    private static void Walk(DependencyObject root)
    {
        // An explicit stack instead of recursion keeps deep visual trees from growing the call
        // stack. Sibling order is reversed by the stack, which does not matter because each
        // element is handled on its own.
        var stack = new Stack<DependencyObject>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            // Each element is popped once per pass. The visual tree has one parent per node, so no
            // element is pushed twice within a walk.
            var current = stack.Pop();
            // Because NoTranslate is registered with Inherits, descendants of a marked element
            // read true as well. Stopping at the topmost marked element is what keeps the walk
            // from descending into the subtree at all.
            if ((bool)current.GetValue(NoTranslateProperty))
                continue; // whole subtree opted out — skip it without visiting its children
            // The element is rewritten before its children are pushed, so a control whose Content
            // or Header changes here still has its existing visual children walked in this same
            // pass.
            Translate(current);
            // Only children that are realized in the visual tree are walked. Content that has not
            // been built yet, such as the inside of a popup that has never opened, is reached by a
            // later pass once it appears under some presentation source.
            int count = VisualTreeHelper.GetChildrenCount(current);
            for (int i = 0; i < count; i++)
                stack.Push(VisualTreeHelper.GetChild(current, i));
        }
    }
    /// <summary>
    /// Maps every string T has handled to its result, including strings that came back unchanged. A
    /// string that matches no rule therefore pays for the full pattern scan only once until the
    /// cache is next cleared.
    /// </summary>
    private static readonly Dictionary<string, string> Cache = new();

    /// <summary>
    /// Defaults to false. The Inherits option lets the value flow down the element tree, but Walk
    /// only needs the topmost element to be marked, for example the viewer canvas, to skip
    /// everything beneath it.
    /// </summary>
    public static readonly DependencyProperty NoTranslateProperty = DependencyProperty.RegisterAttached(
        "NoTranslate", typeof(bool), typeof(Loc),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    /// <summary>Marks a subtree (like the viewer canvas) that should not be translated at all.</summary>
    public static void SetNoTranslate(DependencyObject d, bool value) => d.SetValue(NoTranslateProperty, value);

    /// <summary>
    /// ConditionalWeakTable holds its keys weakly, so a combo box from a closed window can still be
    /// collected. An entry only records that the fixed items of that combo box have already been
    /// translated once.
    /// </summary>
    private static readonly ConditionalWeakTable<ComboBox, object> DoneCombos = new();

    /// <summary>
    /// Exact Swedish literals and their English text.
    /// </summary>
    private static readonly Dictionary<string, string> English = new()
    {
        ["Alla dokument som stöds"] = "All supported documents",
        ["Första sidnummer"] = "First page number",
        ["Utvecklat av Erik Lindqvist"] = "Developed by Erik Lindqvist",
        ["tom sida"] = "blank page",
        ["PDF-dokument (*.pdf)"] = "PDF documents (*.pdf)",
        ["Alla filer (*.*)"] = "All files (*.*)",
        ["Dokument och bilder"] = "Documents and images",
        ["Bilder"] = "Images",
        ["CSV-fil (öppnas i Excel)"] = "CSV file (opens in Excel)",
        ["Word-dokument (*.docx)"] = "Word documents (*.docx)",
        ["Textfil (*.txt)"] = "Text file (*.txt)",
        ["Automatiskt (Windows)"] = "Automatic (Windows)",
        ["Svenska"] = "Svenska",
        ["English"] = "English",
        ["   Linjebredd"] = "   Line width",
        ["   Textstorlek"] = "   Text size",
        ["  Dra sidorna för att ändra ordning. Markera flera med Ctrl eller Skift. Släpp filer här för att infoga dem."] = "  Drag pages to change their order. Select several with Ctrl or Shift. Drop files here to insert them.",
        ["  PdfStudio är inte standardprogram för PDF-filer."] = "  PdfStudio is not the default app for PDF files.",
        ["  Släpp filer här för att öppna dem"] = "  Drop files here to open them",
        [" Första sidnummer "] = " First page number ",
        [" – klicka på pilen för fler former"] = " – click the arrow for more shapes",
        ["(ingen text)"] = "(no text)",
        ["ALLMÄNT"] = "GENERAL",
        ["Alla kommentarer och markeringar"] = "All comments and highlights",
        ["Alla sidor har redan text – ingen textigenkänning behövs."] = "All pages already have text – no text recognition needed.",
        ["Alla sparade signaturer tas bort från den här datorn. Signaturer som redan finns i dokument påverkas inte."] = "All saved signatures will be removed from this computer. Signatures already placed in documents are not affected.",
        ["Allmänt"] = "General",
        ["Ange ett lösenord."] = "Enter a password.",
        ["Anpassa till bredd"] = "Fit width",
        ["Anpassa till bredd (Ctrl+0)"] = "Fit width (Ctrl+0)",
        ["Anpassa till sida"] = "Fit page",
        ["Antal sidor per fil:"] = "Pages per file:",
        ["Använd"] = "Apply",
        ["Använd minst 4 tecken."] = "Use at least 4 characters.",
        ["Använd signaturen"] = "Use signature",
        ["Automatiskt (rekommenderas)"] = "Automatic (recommended)",
        ["Automatiskt (som Windows)"] = "Automatic (same as Windows)",
        ["Av"] = "By",
        ["Avbryt"] = "Cancel",
        ["Avsluta PdfStudio"] = "Exit PdfStudio",
        ["BEGRÄNSNINGAR (VALFRITT)"] = "RESTRICTIONS (OPTIONAL)",
        ["Balanserad (rekommenderas)"] = "Balanced (recommended)",
        ["Bankgiro"] = "Bankgiro (Swedish)",
        ["Bara texten, utan formatering."] = "Text only, without formatting.",
        ["Behörighetslösenord för att ändra begränsningarna (lämna tomt för att använda samma lösenord)"] = "Permissions password for changing the restrictions (leave empty to use the same password)",
        ["Beskriv vad du gjorde och vad som hände. Rapporten innehåller också version och systeminformation, men aldrig innehållet i dina dokument."] = "Describe what you did and what happened. The report also contains version and system information, but never the contents of your documents.",
        ["Bild"] = "Picture",
        ["Bilder (JPEG)"] = "Images (JPEG)",
        ["Bilder (PNG)"] = "Images (PNG)",
        ["Bilder i dokumentet görs mindre. Text, länkar och vektorgrafik påverkas inte. Originalet ändras inte – du sparar en ny fil."] = "Images in the document are made smaller. Text, links and vector graphics are not affected. The original is not changed – you save a new file.",
        ["Bilder|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff;*.gif"] = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff;*.gif",
        ["Bildkvalitet för maskerade sidor"] = "Image quality of redacted pages",
        ["Blå"] = "Blue",
        ["Bokmärken"] = "Bookmarks",
        ["Bra för att läsa och skriva ut. Bilder 150 dpi."] = "Good for reading and printing. Images 150 dpi.",
        ["Bygger på PDFium (BSD) och PDFsharp (MIT)."] = "Built on PDFium (BSD) and PDFsharp (MIT).",
        ["CSV-fil (öppnas i Excel)|*.csv"] = "CSV file (opens in Excel)|*.csv",
        ["Ctrl+Skift+S"] = "Ctrl+Shift+S",
        ["Datum"] = "Date",
        ["Dela upp"] = "Split",
        ["Dela upp dokument"] = "Split document",
        ["Dela upp dokumentet i flera filer"] = "Split the document into several files",
        ["Delar upp…"] = "Splitting…",
        ["Den nedladdade filen är skadad eller har ändrats (kontrollsumman stämmer inte). Uppdateringen avbröts."] = "The downloaded file is damaged or has been changed (the checksum does not match). The update was cancelled.",
        ["Det finns inget program som kan skapa Word-dokument. Installera Microsoft Word eller LibreOffice (gratis)."] = "There is no program that can create Word documents. Install Microsoft Word or LibreOffice (free).",
        ["Detaljerna har sparats i en logg."] = "The details have been saved in a log.",
        ["Ditt namn"] = "Your name",
        ["Ditt namn (visas på kommentarer)"] = "Your name (shown on comments)",
        ["Ditt namn visas på kommentarer"] = "Your name is shown on comments",
        ["Dokumentegenskaper"] = "Document properties",
        ["Dokumentet innehåller ingen text som går att läsa ut. Är det skannat? Kör ”Känn igen text (OCR)” först."] = "The document contains no text that can be extracted. Is it scanned? Run “Recognize text (OCR)” first.",
        ["Dokumentet krypteras med AES-256 när du sparar. Utan lösenordet går det inte att öppna. Glöm inte lösenordet – det går inte att återställa."] = "The document is encrypted with AES-256 when you save. It cannot be opened without the password. Do not forget the password – it cannot be recovered.",
        ["Dokumentet måste ha minst en sida."] = "The document must have at least one page.",
        ["Dokumentet verkar vara skannat och saknar text. Vill du känna igen texten så att den går att söka i och maskera?"] = "The document seems to be scanned and has no text. Do you want to recognize the text so that it can be searched and redacted?",
        ["Dokumentet är digitalt signerat. Ändringar gör signaturen ogiltig."] = "The document is digitally signed. Changes will invalidate the signature.",
        ["Dokumentet är skyddat och kan inte kombineras."] = "The document is protected and cannot be combined.",
        ["Dokumentet är skyddat och kan inte komprimeras. Öppna det med lösenordet först."] = "The document is protected and cannot be compressed. Open it with the password first.",
        ["Dokumentet är skyddat. Du kan läsa och skriva ut det, men inte ändra det."] = "The document is protected. You can read and print it, but not change it.",
        ["Dokumentets innehållsförteckning"] = "The document's table of contents",
        ["Dra en ruta över det som ska maskeras (R)"] = "Drag a box over what should be redacted (R)",
        ["Egen stämpel"] = "Custom stamp",
        ["Egen stämpel…"] = "Custom stamp…",
        ["Egen text…"] = "Custom text…",
        ["Ej verkställd maskering"] = "Redaction not applied",
        ["Ellips"] = "Ellipse",
        ["En bild per sida, mindre filer. Bra för foton och skannade sidor."] = "One image per page, smaller files. Good for photos and scanned pages.",
        ["En bild per sida, skarp text. Bra för presentationer."] = "One image per page, sharp text. Good for presentations.",
        ["En sida i taget"] = "One page at a time",
        ["Exportera"] = "Export",
        ["Exportera text"] = "Export text",
        ["Exportera till Word, bild eller text…"] = "Export to Word, image or text…",
        ["Exportera…"] = "Export…",
        ["Extrahera"] = "Extract",
        ["Extrahera sidor"] = "Extract pages",
        ["Extraherar…"] = "Extracting…",
        ["Extrahera…"] = "Extract…",
        ["Fil"] = "File",
        ["Filen används av ett annat program eller är skrivskyddad. Stäng den där eller spara under ett annat namn."] = "The file is used by another program or is read-only. Close it there or save under a different name.",
        ["Filen finns inte längre."] = "The file no longer exists.",
        ["Filnamn"] = "File name",
        ["Fler kommandon"] = "More commands",
        ["Flytta ned"] = "Move down",
        ["Flytta upp"] = "Move up",
        ["Fortsätt"] = "Continue",
        ["Fotografera eller skanna din signatur på vitt papper. Bakgrunden tas bort automatiskt."] = "Photograph or scan your signature on white paper. The background is removed automatically.",
        ["Frihandsteckning"] = "Freehand drawing",
        ["Fråga innan maskering verkställs"] = "Ask before applying redaction",
        ["Fråga inte igen – använd de här valen nästa gång"] = "Don't ask again – use these choices next time",
        ["Från Word, ODT, Excel, bilder m.m."] = "From Word, ODT, Excel, images etc.",
        ["Från skanner till sökbar PDF"] = "From scanner to searchable PDF",
        ["Färg"] = "Color",
        ["Färg:"] = "Color:",
        ["För e-post och webb. Bilder 100 dpi."] = "For e-mail and web. Images 100 dpi.",
        ["Förbereder e-post…"] = "Preparing e-mail…",
        ["Förbereder utskrift…"] = "Preparing to print…",
        ["Förbereder…"] = "Preparing…",
        ["Föregående (Skift+Enter)"] = "Previous (Shift+Enter)",
        ["Föregående sida"] = "Previous page",
        ["Författare"] = "Author",
        ["Genomskinlighet"] = "Transparency",
        ["Genomstryk"] = "Strikeout",
        ["Genomstryk text"] = "Strike out text",
        ["Genomstrykning"] = "Strikeout",
        ["Gratisprogram – fritt att använda privat och i arbetet."] = "Freeware – free to use at home and at work.",
        ["Grund / text"] = "Reason / label",
        ["Grå"] = "Gray",
        ["Grön"] = "Green",
        ["Gul"] = "Yellow",
        ["Gör PdfStudio till standard…"] = "Make PdfStudio the default…",
        ["Gör en PDF mindre för e-post"] = "Make a PDF smaller for e-mail",
        ["Gör om (Ctrl+Y)"] = "Redo (Ctrl+Y)",
        ["Gör om PDF till Word, bilder eller text"] = "Turn a PDF into Word, images or text",
        ["Gör om många dokument till PDF"] = "Turn many documents into PDF",
        ["Gör till standard"] = "Make default",
        ["Hel sida"] = "Whole page",
        ["Hela dokumentet exporteras."] = "The whole document is exported.",
        ["Hela ord"] = "Whole words",
        ["Helskärm"] = "Full screen",
        ["Helskärm – tryck Esc eller F11 för att avsluta. Bläddra med piltangenterna."] = "Full screen – press Esc or F11 to exit. Turn pages with the arrow keys.",
        ["Hitta personnummer, e-post, namn m.m. och maskera alla"] = "Find ID numbers, e-mail addresses, names etc. and redact them all",
        ["Hoppa över versionen"] = "Skip this version",
        ["Hämta LibreOffice"] = "Get LibreOffice",
        ["Hämtar text…"] = "Extracting text…",
        ["Hämtar uppdateringen…"] = "Downloading the update…",
        ["Hög (300 dpi)"] = "High (300 dpi)",
        ["Hög kvalitet"] = "High quality",
        ["Hög upplösning (300 dpi)"] = "High resolution (300 dpi)",
        ["Höger"] = "Right",
        ["Infoga sidor"] = "Insert pages",
        ["Infoga sidor från en fil"] = "Insert pages from a file",
        ["Infoga sidor från fil…"] = "Insert pages from file…",
        ["Infoga tom sida"] = "Insert blank page",
        ["Inga filer tillagda ännu. Dra hit filer eller klicka på Lägg till."] = "No files added yet. Drag files here or click Add.",
        ["Inga förekomster hittades."] = "No occurrences found.",
        ["Inga giltiga sidnummer angavs."] = "No valid page numbers were entered.",
        ["Inga kommentarer eller markeringar ännu."] = "No comments or highlights yet.",
        ["Inga nyligen öppnade filer."] = "No recently opened files.",
        ["Inga områden är markerade för maskering."] = "No areas are marked for redaction.",
        ["Inga träffar"] = "No matches",
        ["Inga träffar hittades."] = "No matches found.",
        ["Ingen signatur hittades i bilden. Använd en bild med mörk text på ljus bakgrund."] = "No signature was found in the picture. Use a picture with dark writing on a light background.",
        ["Ingen skanner hittades. Kontrollera att skannern är ansluten och påslagen och att Windows känner igen den (Inställningar → Bluetooth och enheter → Skrivare och skannrar)."] = "No scanner was found. Check that the scanner is connected and switched on and that Windows recognizes it (Settings → Bluetooth & devices → Printers & scanners).",
        ["Inget e-postprogram kunde öppnas automatiskt (nya Outlook och webbmejl stöder inte det). Filen visas nu i Utforskaren – dra den till ditt mejl för att bifoga den."] = "No e-mail program could be opened automatically (the new Outlook and web mail do not support it). The file is now shown in File Explorer – drag it into your e-mail to attach it.",
        ["Installera skrivaren…"] = "Install the printer…",
        ["Inställningar"] = "Settings",
        ["Inställningar…"] = "Settings…",
        ["Inte på första sidan (försättsblad)"] = "Not on the first page (cover page)",
        ["Ja"] = "Yes",
        ["KONVERTERING"] = "CONVERSION",
        ["Kan inte avgöra vilket program som är standard."] = "Cannot determine which app is the default.",
        ["Klar"] = "Done",
        ["Klicka och placera signaturen på sidan"] = "Click and place the signature on the page",
        ["Klicka på sidan där signaturen ska stå."] = "Click on the page where the signature should go.",
        ["Klicka på sidan där stämpeln ska placeras."] = "Click on the page where the stamp should go.",
        ["Klistra en kommentar på sidan (N)"] = "Stick a comment on the page (N)",
        ["Klistra in"] = "Paste",
        ["Koder: {sida}, {antal}, {datum}, {filnamn}. Texten läggs på varje sida när dokumentet sparas."] = "Codes: {page}, {pages}, {date}, {filename}. The text is added to every page when the document is saved.",
        ["Kombinera"] = "Combine",
        ["Kombinera filer"] = "Combine files",
        ["Kombinera filer…"] = "Combine files…",
        ["Kombinerar…"] = "Combining…",
        ["Kommentar"] = "Comment",
        ["Kommentarer"] = "Comments",
        ["Kommentar…"] = "Comment…",
        ["Kommentera"] = "Comment",
        ["Komprimera"] = "Compress",
        ["Komprimera (gör filen mindre)…"] = "Compress (make the file smaller)…",
        ["Komprimera PDF"] = "Compress PDF",
        ["Komprimera och skicka"] = "Compress and send",
        ["Komprimerar…"] = "Compressing…",
        ["Komprimera…"] = "Compress…",
        ["Kontrollsumma saknas"] = "Checksum missing",
        ["Konvertera"] = "Convert",
        ["Konvertera Office-filer med"] = "Convert Office files with",
        ["Konvertera flera"] = "Convert many",
        ["Konvertera flera filer till PDF"] = "Convert several files to PDF",
        ["Konvertera flera filer…"] = "Convert several files…",
        ["Konverterar…"] = "Converting…",
        ["Konvertering"] = "Conversion",
        ["Kopia"] = "Copy",
        ["Kopiera"] = "Copy",
        ["Kopiera rapporten"] = "Copy the report",
        ["Kopiera text"] = "Copy text",
        ["Kortkommandon"] = "Keyboard shortcuts",
        ["Kräver Microsoft Word eller LibreOffice på datorn."] = "Requires Microsoft Word or LibreOffice on the computer.",
        ["Känn igen text"] = "Recognize text",
        ["Känn igen text (OCR)"] = "Recognize text (OCR)",
        ["Känner igen text…"] = "Recognizing text…",
        ["Lila"] = "Purple",
        ["Linje"] = "Line",
        ["Linjebredd"] = "Line width",
        ["Ljust"] = "Light",
        ["Logg"] = "Log",
        ["LÖSENORD FÖR ATT ÖPPNA"] = "PASSWORD TO OPEN",
        ["Lägg en vattenstämpel på alla sidor"] = "Put a watermark on all pages",
        ["Lägg till PDF-filer, Word-/ODT-dokument eller bilder. De slås ihop i den ordning de står."] = "Add PDF files, Word/ODT documents or images. They are merged in the order shown.",
        ["Lägg till datum och namn"] = "Add date and name",
        ["Lägg till filer"] = "Add files",
        ["Lägg till filer…"] = "Add files…",
        ["Lägg till kommentar"] = "Add comment",
        ["Läser in…"] = "Loading…",
        ["Lösenorden stämmer inte överens."] = "The passwords do not match.",
        ["Lösenordsskydd"] = "Password protection",
        ["Lösenordsskyddad"] = "Password protected",
        ["Lösenordsskyddat dokument"] = "Password-protected document",
        ["Lösenordsskyddet läggs på när du sparar."] = "Password protection is applied when you save.",
        ["Lösenordsskyddet tas bort när du sparar."] = "Password protection is removed when you save.",
        ["Lösenordsskydd…"] = "Password protection…",
        ["Markera"] = "Highlight",
        ["Markera alla"] = "Select all",
        ["Markera områden eller text. Inget tas bort förrän du väljer Verkställ maskering."] = "Mark areas or text. Nothing is removed until you choose Apply redaction.",
        ["Markera text med överstrykningspenna – dra över texten eller rita en ruta (U)"] = "Highlight text – drag over the text or draw a box (U)",
        ["Markera text som ska maskeras"] = "Select text to redact",
        ["Maskera"] = "Redact",
        ["Maskera hela sidor"] = "Redact whole pages",
        ["Maskera hela sidor (t.ex. 2-4, 7)"] = "Redact whole pages (e.g. 2-4, 7)",
        ["Maskera område"] = "Redact area",
        ["Maskera sidor…"] = "Redact pages…",
        ["Maskera text"] = "Redact text",
        ["Maskeringen misslyckades: "] = "Redaction failed: ",
        ["Maskeringslogg"] = "Redaction log",
        ["Maskeringsloggen sparades."] = "The redaction log was saved.",
        ["Maskeringsmarkering"] = "Redaction mark",
        ["Matcha versaler"] = "Match case",
        ["Microsoft Office"] = "Microsoft Office",
        ["Mindre text"] = "Smaller text",
        ["Miniatyrer av sidorna"] = "Page thumbnails",
        ["Minsta fil"] = "Smallest file",
        ["Mörka sidor (läsläge)"] = "Dark pages (reading mode)",
        ["Mörkt"] = "Dark",
        ["Nedladdningen måste ske över https"] = "The download must use https",
        ["Nej"] = "No",
        ["Normal (200 dpi – mindre filer)"] = "Normal (200 dpi – smaller files)",
        ["Normal upplösning (150 dpi)"] = "Normal resolution (150 dpi)",
        ["Ny version"] = "New version",
        ["Nyheter"] = "What's new",
        ["Nytt"] = "New",
        ["Nästa (Enter)"] = "Next (Enter)",
        ["Nästa flik"] = "Next tab",
        ["Nästa sida"] = "Next page",
        ["Något gick fel"] = "Something went wrong",
        ["OK"] = "OK",
        ["Off"] = "Off",
        ["Om PdfStudio"] = "About PdfStudio",
        ["Område"] = "Area",
        ["Orange"] = "Orange",
        ["Organisationsnummer"] = "Organization number (Swedish)",
        ["Osparade ändringar"] = "Unsaved changes",
        ["PDF till Word"] = "PDF to Word",
        ["PDF-SKRIVARE"] = "PDF PRINTER",
        ["PDF-dokument (*.pdf)|*.pdf"] = "PDF documents (*.pdf)|*.pdf",
        ["PDF-skrivare"] = "PDF printer",
        ["PDF-skrivaren finns bara i Windows."] = "The PDF printer is only available on Windows.",
        ["Panorera"] = "Pan",
        ["Panorera (H) – håll mellanslag för att panorera tillfälligt"] = "Pan (H) – hold space to pan temporarily",
        ["Panorera (eller håll mellanslag)"] = "Pan (or hold space)",
        ["PdfStudio körs i bakgrunden"] = "PdfStudio is running in the background",
        ["PdfStudio stängs under installationen och öppnas sedan igen med samma dokument."] = "PdfStudio closes during the installation and then opens again with the same documents.",
        ["PdfStudio stötte på ett oväntat fel men fortsätter att köra. Spara gärna det du arbetar med."] = "PdfStudio ran into an unexpected error but keeps running. Please save your work.",
        ["PdfStudio tar emot utskrifter till skrivaren \"PdfStudio\". Avsluta via ikonen i meddelandefältet."] = "PdfStudio receives print jobs for the printer \"PdfStudio\". Exit via the icon in the notification area.",
        ["PdfStudio är inte standardprogram för PDF-filer."] = "PdfStudio is not the default app for PDF files.",
        ["PdfStudio är standardprogram för PDF-filer."] = "PdfStudio is the default app for PDF files.",
        ["PdfStudio – redo att ta emot utskrifter"] = "PdfStudio – ready to receive print jobs",
        ["Penna"] = "Pen",
        ["Personnummer / samordningsnummer"] = "Swedish personal ID number",
        ["Personuppgifter och mönster"] = "Personal data and patterns",
        ["Pil"] = "Arrow",
        ["Pilspets"] = "Arrowhead",
        ["Postnummer"] = "Postal code",
        ["Rapporten är kopierad. Klistra in den i ett mejl eller meddelande."] = "The report has been copied. Paste it into an e-mail or message.",
        ["Rapportera ett problem"] = "Report a problem",
        ["Rapportera ett problem…"] = "Report a problem…",
        ["Rapportera problem…"] = "Report problem…",
        ["Redigera text"] = "Edit text",
        ["Redigerbar text. Layouten blir så lik originalet som möjligt."] = "Editable text. The layout is kept as close to the original as possible.",
        ["Rektangel"] = "Rectangle",
        ["Rensa"] = "Clear",
        ["Rensa listan"] = "Clear the list",
        ["Rensa markeringar"] = "Clear marks",
        ["Rita"] = "Draw",
        ["Rita din signatur i rutan."] = "Draw your signature in the box.",
        ["Rita en cirkel eller ellips"] = "Draw a circle or ellipse",
        ["Rita en pil som pekar på något (håll Skift för 45°)"] = "Draw an arrow pointing at something (hold Shift for 45°)",
        ["Rita en rak linje (håll Skift för 45°)"] = "Draw a straight line (hold Shift for 45°)",
        ["Rita en rektangel"] = "Draw a rectangle",
        ["Rita frihand (P)"] = "Draw freehand (P)",
        ["Rosa"] = "Pink",
        ["Rotera höger"] = "Rotate right",
        ["Rotera markerade sidor åt höger"] = "Rotate selected pages to the right",
        ["Rotera markerade sidor åt vänster"] = "Rotate selected pages to the left",
        ["Rotera vänster"] = "Rotate left",
        ["Rullande sidor"] = "Continuous scrolling",
        ["Röd"] = "Red",
        ["SIDA"] = "PAGE",
        ["SIDFOT"] = "FOOTER",
        ["SIDHUVUD"] = "HEADER",
        ["STANDARDPROGRAM"] = "DEFAULT APP",
        ["Samma mapp som originalet"] = "Same folder as the original",
        ["Sekretess"] = "Confidential",
        ["Senare"] = "Later",
        ["Senast öppnade"] = "Recently opened",
        ["Sida"] = "Page",
        ["Sida 1 av 10"] = "Page 1 of 10",
        ["Sidan som bokmärket pekar på finns inte längre i dokumentet."] = "The page the bookmark points to is no longer in the document.",
        ["Sidfot"] = "Footer",
        ["Sidhuvud"] = "Header",
        ["Sidnummer"] = "Page numbers",
        ["Sidnummer och sidhuvud…"] = "Page numbers and header…",
        ["Sidnummer, sidhuvud och sidfot"] = "Page numbers, header and footer",
        ["Sidor"] = "Pages",
        ["Sidstorlek"] = "Page size",
        ["Signatur"] = "Signature",
        ["Signaturen togs bort."] = "The signature was removed.",
        ["Signaturen är placerad. Dra för att flytta den, dra i ett hörn för att ändra storleken."] = "The signature is placed. Drag to move it, drag a corner to resize it.",
        ["Signera"] = "Sign",
        ["Skanna"] = "Scan",
        ["Skanna en sida till"] = "Scan another page",
        ["Skanna…"] = "Scan…",
        ["Skanningen misslyckades: "] = "Scanning failed: ",
        ["Skanningen är klar. Glöm inte att spara."] = "Scanning is done. Don't forget to save.",
        ["Skapa PDF"] = "Create PDF",
        ["Skapa PDF från Word, ODT, Excel, bilder m.m."] = "Create PDF from Word, ODT, Excel, images etc.",
        ["Skapa PDF/A (arkivformat för långtidslagring, t.ex. diarieföring)"] = "Create PDF/A (archival format for long-term storage)",
        ["Skapa PDF…"] = "Create PDF…",
        ["Skapa ny signatur…"] = "Create new signature…",
        ["Skapa signatur"] = "Create signature",
        ["Skapad"] = "Created",
        ["Skapar PDF…"] = "Creating PDF…",
        ["Skapar Word-dokument… (kan ta en stund)"] = "Creating Word document… (may take a while)",
        ["Skapar bilder…"] = "Creating images…",
        ["Skapat med"] = "Created with",
        ["Skicka med e-post"] = "Send by e-mail",
        ["Skicka med e-post…"] = "Send by e-mail…",
        ["Skicka som den är"] = "Send as it is",
        ["Skicka ändå"] = "Send anyway",
        ["Skriv"] = "Type",
        ["Skriv din signatur här med musen, pennan eller fingret"] = "Write your signature here with the mouse, pen or finger",
        ["Skriv ditt namn."] = "Type your name.",
        ["Skriv text direkt på sidan (T)"] = "Type text directly on the page (T)",
        ["Skriv under dokumentet med din signatur"] = "Sign the document with your signature",
        ["Skriv under en PDF med din signatur"] = "Sign a PDF with your signature",
        ["Skriv ut"] = "Print",
        ["Skriv ut (Ctrl+P)"] = "Print (Ctrl+P)",
        ["Skrivaren PdfStudio är installerad."] = "The PdfStudio printer is installed.",
        ["Skrivaren PdfStudio är installerad. Välj den när du skriver ut från valfritt program."] = "The PdfStudio printer is installed. Choose it when you print from any program.",
        ["Skrivaren PdfStudio är inte installerad."] = "The PdfStudio printer is not installed.",
        ["Skrivaren är installerad för en annan användare. Installera om den för att använda den här."] = "The printer is installed for another user. Reinstall it to use it here.",
        ["Skrivaren ”PdfStudio” låter dig skapa PDF från alla program: välj Skriv ut och skrivaren PdfStudio. Dokumentet öppnas direkt här."] = "The “PdfStudio” printer lets you create PDFs from any program: choose Print and the PdfStudio printer. The document opens here right away.",
        ["Skyddat dokument – endast läsning"] = "Protected document – read only",
        ["Skärm (96 dpi)"] = "Screen (96 dpi)",
        ["Slå ihop flera filer till en PDF"] = "Merge several files into one PDF",
        ["Små förluster. Bilder 220 dpi."] = "Small losses. Images 220 dpi.",
        ["Som Windows"] = "Same as Windows",
        ["Spara"] = "Save",
        ["Spara (Ctrl+S)"] = "Save (Ctrl+S)",
        ["Spara PDF-filerna i"] = "Save the PDF files in",
        ["Spara en kopia"] = "Save a copy",
        ["Spara i:"] = "Save in:",
        ["Spara inte"] = "Don't save",
        ["Spara komprimerad kopia"] = "Save compressed copy",
        ["Spara markerade sidor som ny PDF"] = "Save selected pages as a new PDF",
        ["Spara med markeringar"] = "Save with marks",
        ["Spara signaturen så att den finns här nästa gång"] = "Save the signature so it is here next time",
        ["Spara som"] = "Save as",
        ["Spara som CSV…"] = "Save as CSV…",
        ["Spara som…"] = "Save as…",
        ["Sparar…"] = "Saving…",
        ["Språk"] = "Language",
        ["Språk / Language"] = "Language / Språk",
        ["Språket ändras när PdfStudio startas om."] = "The language changes when PdfStudio restarts.",
        ["Standardprogram"] = "Default app",
        ["Standardzoom"] = "Default zoom",
        ["Starta PdfStudio i bakgrunden vid inloggning så att utskrifter tas emot"] = "Start PdfStudio in the background at sign-in so that print jobs are received",
        ["Starta om nu"] = "Restart now",
        ["Stor fil"] = "Large file",
        ["Stämpel"] = "Stamp",
        ["Stämpla dokumentet (Godkänd, Mottagen, Utkast …)"] = "Stamp the document (Approved, Received, Draft …)",
        ["Stäng"] = "Close",
        ["Stäng (Ctrl+W)"] = "Close (Ctrl+W)",
        ["Stäng dokument"] = "Close document",
        ["Stäng fliken"] = "Close tab",
        ["Större text"] = "Larger text",
        ["Svart"] = "Black",
        ["Sök"] = "Search",
        ["Sök & maskera"] = "Search & redact",
        ["Sök (Ctrl+F)"] = "Search (Ctrl+F)",
        ["Sök efter nya versioner automatiskt (en gång om dagen)"] = "Check for new versions automatically (once a day)",
        ["Sök efter uppdateringar…"] = "Check for updates…",
        ["Söker efter uppdateringar…"] = "Checking for updates…",
        ["Ta bort"] = "Delete",
        ["Ta bort (Delete)"] = "Delete (Delete)",
        ["Ta bort JavaScript och bifogade filer"] = "Remove JavaScript and attached files",
        ["Ta bort alla maskeringsmarkeringar"] = "Remove all redaction marks",
        ["Ta bort bokmärken"] = "Remove bookmarks",
        ["Ta bort den här signaturen"] = "Delete this signature",
        ["Ta bort från listan"] = "Remove from the list",
        ["Ta bort innehållet under markeringarna permanent"] = "Permanently remove the content under the marks",
        ["Ta bort markerade sidor (Delete)"] = "Delete selected pages (Delete)",
        ["Ta bort markerat objekt"] = "Delete selected object",
        ["Ta bort metadata (författare, titel, program m.m.)"] = "Remove metadata (author, title, program etc.)",
        ["Ta bort metadata vid maskering som standard"] = "Remove metadata when redacting by default",
        ["Ta bort signaturer"] = "Delete signatures",
        ["Ta bort skrivaren"] = "Remove the printer",
        ["Ta bort skydd"] = "Remove protection",
        ["Ta bort sparade signaturer"] = "Delete saved signatures",
        ["Ta med det maskerade innehållet i filen (känsliga uppgifter – förvara säkert)"] = "Include the redacted content in the file (sensitive – store it safely)",
        ["Ta med senaste felloggen (innehåller inga dokument)"] = "Include the latest error log (contains no documents)",
        ["Telefonnummer"] = "Phone number",
        ["Text att söka efter"] = "Text to search for",
        ["Text i maskeringen (t.ex. Sekretess eller OSL-paragraf)"] = "Text in the redaction (e.g. Confidential)",
        ["Text i stämpeln (en rad per rad, använd | för ny rad):"] = "Stamp text (use | for a new line):",
        ["Text i stämpeln:"] = "Stamp text:",
        ["Texten läggs diagonalt över alla sidor när dokumentet sparas. Du ser en förhandsvisning direkt."] = "The text is placed diagonally across all pages when the document is saved. You see a preview right away.",
        ["Texten sparades."] = "The text was saved.",
        ["Textfil (*.txt)|*.txt"] = "Text file (*.txt)|*.txt",
        ["Textigenkänning (OCR)"] = "Text recognition (OCR)",
        ["Textruta"] = "Text box",
        ["Textstorlek"] = "Text size",
        ["Textstorlek (pt) "] = "Text size (pt) ",
        ["Tid"] = "Time",
        ["Till början"] = "To the start",
        ["Tillgängligt på datorn: "] = "Available on this computer: ",
        ["Tillåt kopiering av text och bilder"] = "Allow copying of text and images",
        ["Tillåt utskrift"] = "Allow printing",
        ["Tillåt ändringar och kommentarer"] = "Allow changes and comments",
        ["Titel"] = "Title",
        ["Tjockare linje"] = "Thicker line",
        ["Tom uppdateringsinformation"] = "Empty update information",
        ["Tunnare linje"] = "Thinner line",
        ["Två sidor bredvid varandra"] = "Two pages side by side",
        ["Typ"] = "Type",
        ["Typsnitt bäddas in och filen följer ISO 19005. Gäller Word-dokument och LibreOffice."] = "Fonts are embedded and the file follows ISO 19005. Applies to Word documents and LibreOffice.",
        ["Täck över med en vit ruta (inte säker maskering)"] = "Cover with a white box (not a secure redaction)",
        ["UTSEENDE"] = "APPEARANCE",
        ["Understryk"] = "Underline",
        ["Understryk text"] = "Underline text",
        ["Understrykning"] = "Underline",
        ["Uppdatera nu"] = "Update now",
        ["Uppdateringar"] = "Updates",
        ["Uppdateringen misslyckades"] = "The update failed",
        ["Upplösning för bilder"] = "Image resolution",
        ["Upprepa lösenordet"] = "Repeat the password",
        ["Utseende"] = "Appearance",
        ["Utseendet ändras när PdfStudio startas om."] = "The appearance changes when PdfStudio restarts.",
        ["Utskriften misslyckades: "] = "Printing failed: ",
        ["Varje fil sparas som en egen PDF."] = "Each file is saved as a separate PDF.",
        ["Vattenstämpel"] = "Watermark",
        ["Vattenstämpel…"] = "Watermark…",
        ["Verklig storlek"] = "Actual size",
        ["Verkställ maskering"] = "Apply redaction",
        ["Verkställ och spara"] = "Apply and save",
        ["Verkställer maskering…"] = "Applying redaction…",
        ["Visa"] = "View",
        ["Visa i mapp"] = "Show in folder",
        ["Visa inte igen"] = "Don't show again",
        ["Visa markeringarna som de blir efter maskering (helt fyllda)"] = "Show the marks as they will look after redaction (filled)",
        ["Visa svart"] = "Show filled",
        ["Visa vad som har maskerats (maskeringslogg)"] = "Show what has been redacted (redaction log)",
        ["Visa, kommentera och redigera"] = "View, comment and edit",
        ["Visa, skapa, markera, signera och maskera PDF-dokument."] = "View, create, highlight, sign and redact PDF documents.",
        ["Visa/dölj sidopanel"] = "Show/hide side panel",
        ["Visning: sidlayout, mörka sidor, helskärm och tema"] = "View: page layout, dark pages, full screen and theme",
        ["Vit"] = "White",
        ["Vit ruta som täcker det som står under. Texten finns kvar i filen – använd Maskera för känsligt innehåll."] = "A white box that covers what is underneath. The text remains in the file – use Redact for sensitive content.",
        ["Välj"] = "Select",
        ["Välj PDF att exportera"] = "Choose a PDF to export",
        ["Välj PDF att komprimera"] = "Choose a PDF to compress",
        ["Välj PDF att signera"] = "Choose a PDF to sign",
        ["Välj PdfStudio för .pdf i fönstret som öppnades."] = "Choose PdfStudio for .pdf in the window that opened.",
        ["Välj bild…"] = "Choose picture…",
        ["Välj en bild med din signatur."] = "Choose a picture of your signature.",
        ["Välj form"] = "Choose shape",
        ["Välj mapp för bilderna"] = "Choose a folder for the images",
        ["Välj mapp för de nya filerna"] = "Choose a folder for the new files",
        ["Välj mapp…"] = "Choose folder…",
        ["Välj och flytta markeringar"] = "Select and move marks",
        ["Välj och flytta objekt (V)"] = "Select and move objects (V)",
        ["Välj och kopiera text, flytta objekt (V)"] = "Select and copy text, move objects (V)",
        ["Välkommen till PdfStudio"] = "Welcome to PdfStudio",
        ["Vänster"] = "Left",
        ["Väntar på Windows (godkänn i dialogrutan)…"] = "Waiting for Windows (approve in the dialog)…",
        ["Windows skannerstöd (WIA) finns inte på den här datorn."] = "Windows scanner support (WIA) is not available on this computer.",
        ["Windows textigenkänning är inte tillgänglig på den här datorn. Lägg till svenska (eller ett annat språk) under Inställningar → Tid och språk → Språk i Windows och försök igen."] = "Windows text recognition is not available on this computer. Add a language under Settings → Time & language → Language in Windows and try again.",
        ["Windows öppnar inställningarna för standardappar. Välj PdfStudio för .pdf där."] = "Windows opens the default apps settings. Choose PdfStudio for .pdf there.",
        ["Word skapade inget dokument"] = "Word did not create a document",
        ["Word-dokument (*.docx)|*.docx"] = "Word documents (*.docx)|*.docx",
        ["Word-dokument (.docx)"] = "Word document (.docx)",
        ["Word-dokumentet är klart."] = "The Word document is ready.",
        ["Zooma"] = "Zoom",
        ["Zooma in (Ctrl +)"] = "Zoom in (Ctrl +)",
        ["Zooma ut (Ctrl −)"] = "Zoom out (Ctrl −)",
        ["Ändra text i stämpeln"] = "Change the stamp text",
        ["Ändrad"] = "Modified",
        ["Ångra"] = "Undo",
        ["Ångra (Ctrl+Z)"] = "Undo (Ctrl+Z)",
        ["Ångra / Gör om"] = "Undo / Redo",
        ["Öppna"] = "Open",
        ["Öppna (Ctrl+O)"] = "Open (Ctrl+O)",
        ["Öppna PDF"] = "Open PDF",
        ["Öppna PDF eller dokument (Ctrl+O)"] = "Open PDF or document (Ctrl+O)",
        ["Öppna PdfStudio"] = "Open PdfStudio",
        ["Öppna dokumenten från förra gången när PdfStudio startar"] = "Reopen the documents from last time when PdfStudio starts",
        ["Öppna en PDF, skapa PDF från Word- och OpenDocument-filer, markera och maskera känslig information."] = "Open a PDF, create PDFs from Word and OpenDocument files, highlight and redact sensitive information.",
        ["Öppna loggmappen"] = "Open the log folder",
        ["Öppnar e-postprogrammet…"] = "Opening the e-mail program…",
        ["Överskrivning"] = "Whiteout",
    };

    /// <summary>Swedish sentences the interface builds at runtime with interpolated counts or names. Each {n} hole in
    /// the Swedish text captures a value, which is translated in turn and put into the same hole of the English
    /// template.</summary>
    private static readonly (string Swedish, string English)[] EnglishPatterns =
    {
        ("Installationsprogrammet kunde inte startas: {0}\n\nDu kan köra det själv: {1}",
         "The installer could not be started: {0}\n\nYou can run it yourself: {1}"),
        ("  av {0}",
         "  of {0}"),
        ("Det gick inte att konvertera {0}: {1}",
         "Could not convert {0}: {1}"),
        ("Dokumentet har {0} markeringar för maskering som inte har verkställts. Innehållet under dem är fortfarande läsbart.",
         "The document has {0} redaction marks that have not been applied. The content under them is still readable."),
        ("Dokumentet har {0} maskeringsmarkeringar som inte har verkställts. Innehållet under dem följer med. Fortsätta ändå?",
         "The document has {0} redaction marks that have not been applied. The content under them is included. Continue anyway?"),
        ("Dokumentet har {0} maskeringsmarkeringar som inte har verkställts. Innehållet under dem är fortfarande läsbart för mottagaren. Skicka ändå?",
         "The document has {0} redaction marks that have not been applied. The content under them can still be read by the recipient. Send anyway?"),
        ("Dokumentet är ett formulär med {0} fält. Klicka i fälten för att fylla i – värdena sparas i PDF:en.",
         "The document is a form with {0} fields. Click in the fields to fill them in – the values are saved in the PDF."),
        ("Dokumentet är redan väl komprimerat ({0}). Det går inte att göra det märkbart mindre utan att försämra texten.",
         "The document is already well compressed ({0}). It cannot be made noticeably smaller without degrading the text."),
        ("Du har PdfStudio {0}.\n\nAutomatiska uppdateringar aktiveras när PdfStudio publiceras. Då söker programmet själv efter nya versioner en gång om dagen.",
         "You have PdfStudio {0}.\n\nAutomatic updates are enabled when PdfStudio is published. The program then checks for new versions once a day."),
        ("Du har den senaste versionen ({0}).",
         "You have the latest version ({0})."),
        ("Filen är {0}. Många e-postservrar tar inte emot så stora bilagor. Vill du komprimera den först?",
         "The file is {0}. Many mail servers do not accept attachments that large. Do you want to compress it first?"),
        ("Filtypen stöds inte: {0}",
         "The file type is not supported: {0}"),
        ("Fortsätter där du slutade (sida {0}).",
         "Continuing where you left off (page {0})."),
        ("För att skapa PDF från {0}-filer behövs Microsoft Word/Office eller det kostnadsfria LibreOffice.",
         "To create PDFs from {0} files you need Microsoft Word/Office or the free LibreOffice."),
        ("Förbereder utskrift… sida {0} av {1}",
         "Preparing to print… page {0} of {1}"),
        ("Hämtar uppdateringen… {0}",
         "Downloading the update… {0}"),
        ("Innehållet under {0} markeringar på {1} sidor tas bort permanent. Sidorna med maskering omvandlas till bild så att text, bilder och vektorgrafik under markeringarna inte går att återskapa. Övrig text på sidorna förblir sökbar.",
         "The content under {0} marks on {1} pages will be removed permanently. Pages with redactions are converted to images so that text, images and vector graphics under the marks cannot be recovered. Other text on the pages remains searchable."),
        ("Klart! {0} → {1} ({2} mindre).",
         "Done! {0} → {1} ({2} smaller)."),
        ("Kommentarer ({0})",
         "Comments ({0})"),
        ("Kunde inte öppna utskriften: {0}",
         "Could not open the print job: {0}"),
        ("Kunde inte öppna {0}: {1}",
         "Could not open {0}: {1}"),
        ("Känner igen text på sida {0} ({1} av {2})…",
         "Recognizing text on page {0} ({1} of {2})…"),
        ("Läser {0}…",
         "Reading {0}…"),
        ("Markera {0} för maskering",
         "Mark {0} for redaction"),
        ("Maskera alla förekomster av ”{0}”",
         "Redact all occurrences of “{0}”"),
        ("Maskerar sida {0} av {1}…",
         "Redacting page {0} of {1}…"),
        ("Maskeringen är verkställd på {0} sidor. Spara dokumentet för att skriva det till fil.",
         "Redaction applied on {0} pages. Save the document to write it to a file."),
        ("Maskeringen är verkställd på {0} sidor. Spara för att skriva till fil.",
         "Redaction applied on {0} pages. Save to write it to a file."),
        ("Maskeringsfärg: {0}",
         "Redaction color: {0}"),
        ("Nuvarande storlek: {0}",
         "Current size: {0}"),
        ("PdfStudio {0} finns att hämta. Du har {1}.",
         "PdfStudio {0} is available. You have {1}."),
        ("PdfStudio {0} finns. Du har {1}.",
         "PdfStudio {0} is available. You have {1}."),
        ("Sida {0} av {1}     {2}",
         "Page {0} of {1}     {2}"),
        ("Sida {0} av {1}",
         "Page {0} of {1}"),
        ("Sida {0}",
         "Page {0}"),
        ("SIDA {0}",
         "PAGE {0}"),
        ("Skanningen är klar och texten är sökbar ({0} ord). Glöm inte att spara.",
         "Scanning is done and the text is searchable ({0} words). Don't forget to save."),
        ("Skapar PDF från {0}…",
         "Creating PDF from {0}…"),
        ("Skapar bilder… {0} av {1}",
         "Creating images… {0} of {1}"),
        ("Skapar fil {0} av {1}…",
         "Creating file {0} of {1}…"),
        ("Sparat: {0}",
         "Saved: {0}"),
        ("Text kändes igen på {0} sidor ({1} ord, språk: {2}). Nu kan du söka, kopiera och maskera i dokumentet.",
         "Text was recognized on {0} pages ({1} words, language: {2}). You can now search, copy and redact in the document."),
        ("Textigenkänningen misslyckades på en sida: {0}",
         "Text recognition failed on a page: {0}"),
        ("Utskrift mottagen: {0}",
         "Print job received: {0}"),
        ("Verkställ maskering ({0})",
         "Apply redaction ({0})"),
        ("Version {0}",
         "Version {0}"),
        ("Vilka sidor ska maskeras helt? Ange t.ex. 2 eller 2-4, 7 (dokumentet har {0} sidor).",
         "Which pages should be redacted completely? Enter e.g. 2 or 2-4, 7 (the document has {0} pages)."),
        ("Vill du spara ändringarna i ”{0}”?",
         "Do you want to save the changes to “{0}”?"),
        ("Välj alla ({0})",
         "Select all ({0})"),
        ("{0} träffar",
         "{0} matches"),
        ("{0} av {1} filer konverterades.",
         "{0} of {1} files were converted."),
        ("{0} maskeringar har verkställts i det här dokumentet. Loggen sparas aldrig i PDF-filen – exportera den som underlag om du behöver dokumentera utlämnandet.",
         "{0} redactions have been applied in this document. The log is never saved in the PDF file – export it if you need to document the disclosure."),
        ("{0} förekomster av ”{1}” markerades för maskering.",
         "{0} occurrences of “{1}” were marked for redaction."),
        ("{0} sidor markerades för maskering. Välj Verkställ maskering för att ta bort innehållet.",
         "{0} pages were marked for redaction. Choose Apply redaction to remove the content."),
        ("{0} väntande maskeringar",
         "{0} pending redactions"),
        ("{0} bild sparades.",
         "{0} image was saved."),
        ("{0} bilder sparades.",
         "{0} images were saved."),
        ("{0} sida skannad. Lägg i nästa sida om du vill skanna fler.",
         "{0} page scanned. Put in the next page if you want to scan more."),
        ("{0} sidor skannade. Lägg i nästa sida om du vill skanna fler.",
         "{0} pages scanned. Put in the next page if you want to scan more."),
        ("{0} sidor extraherades till {1}",
         "{0} pages were extracted to {1}"),
        ("{0} – inte sparad ännu",
         "{0} – not saved yet"),
        ("{0} markerade",
         "{0} selected"),
        ("{0} filer skapades.",
         "{0} files were created."),
        ("✓ {0} områden markerade för maskering",
         "✓ {0} areas marked for redaction"),
        ("”{0}” är skyddat med lösenord. Ange lösenordet för att öppna det.",
         "“{0}” is password protected. Enter the password to open it."),
        ("Kunde inte spara: {0}",
         "Could not save: {0}"),
        ("Kunde inte dela upp: {0}",
         "Could not split: {0}"),
        ("Kunde inte kopiera: {0}",
         "Could not copy: {0}"),
        ("Kunde inte spara loggen: {0}",
         "Could not save the log: {0}"),
        ("Kunde inte öppna: {0}",
         "Could not open: {0}"),
        ("Det gick inte att installera skrivaren: {0}",
         "Could not install the printer: {0}"),
        ("Det gick inte att ta bort skrivaren: {0}",
         "Could not remove the printer: {0}"),
        ("Det gick inte: {0}",
         "It did not work: {0}"),
        ("Bilden kunde inte läsas: {0}",
         "The picture could not be read: {0}"),
        ("Exporten misslyckades: {0}",
         "The export failed: {0}"),
        ("Komprimeringen misslyckades: {0}",
         "Compression failed: {0}"),
        ("Maskeringen misslyckades: {0}",
         "Redaction failed: {0}"),
        ("Skanningen misslyckades: {0}",
         "Scanning failed: {0}"),
        ("Utskriften misslyckades: {0}",
         "Printing failed: {0}"),
        ("Installationsprogrammet kunde inte startas: {0}",
         "The installer could not be started: {0}"),
        ("Det gick inte att söka efter uppdateringar. Kontrollera internetanslutningen och försök igen.\n\n{0}",
         "Could not check for updates. Check the internet connection and try again.\n\n{0}"),
        ("Fel lösenord, försök igen.\n\n{0}",
         "Wrong password, try again.\n\n{0}"),
        ("{0} (s. {1}).pdf",
         "{0} (p. {1}).pdf"),
        ("Ogiltigt versionsnummer: {0}",
         "Invalid version number: {0}"),
        ("Fel lösenord, försök igen.\n\n”{0}” är skyddat med lösenord. Ange lösenordet för att öppna det.",
         "Wrong password, try again.\n\n“{0}” is password protected. Enter the password to open it."),
    };

    /// <summary>
    /// A rule's key compiled to a pattern — " av {1}" becomes ^ av (?&lt;p1&gt;.+?)$ — plus its English template.
    /// Tried longest first, so the most specific Swedish shape always wins.
    /// </summary>
    private static List<(Regex Match, string English)>? _patterns;
    /// <summary>
    /// Built on first use and then reused. Rules are ordered by the length of their literal text
    /// with the holes removed. Example: "Sida 3 av 7" fits both "Sida {0} av {1}" (9 literal
    /// characters) and "Sida {0}" (5). The shorter rule would capture "3 av 7" and give "Page 3 av
    /// 7", so trying the longer rule first yields "Page 3 of 7". OrderByDescending is stable, so
    /// rules of equal length keep their order in EnglishPatterns.
    /// </summary>
    private static List<(Regex Match, string English)> Patterns => _patterns ??= EnglishPatterns
        .OrderByDescending(p => p.Swedish.Replace("{0}", "").Replace("{1}", "").Replace("{2}", "").Length)
        .Select(p => (new Regex(
            "^" + Regex.Replace(Regex.Escape(p.Swedish), @"\\\{(\d)\}",
                m => "(?<p" + m.Groups[1].Value + ">.+?)") + "$",
            RegexOptions.Singleline),
            p.English))
        .ToList();

    /// <summary>Translates one string (or returns it unchanged when already English/unknown).</summary>
    public static string T(string text)
    {
        // Swedish mode and empty input return at once without touching the cache. Null comes back
        // as "", so a caller assigning the result to a property never receives null.
        if (!IsEnglish || string.IsNullOrEmpty(text))
            return text ?? "";
        // Cached per string: a miss runs the text through every pattern, and the layout hook asks again on every pass.
        if (Cache.TryGetValue(text, out string? seen))
            return seen;
        // Only a cache miss reaches Lookup. Lookup's own calls to T for captured values consult
        // and fill the same cache.
        string translated = Lookup(text);
        // The count is checked before each insert, so the dictionary grows to at most 20001
        // entries and is then emptied completely. Literal translations that are dropped this way
        // are simply looked up again on their next use.
        if (Cache.Count > 20000)
            Cache.Clear(); // safety valve for runtime interpolations that have no English rule (e.g. file names)
        // Unchanged results are stored too, so English text, file names and numbers are answered
        // from the cache on every later layout pass.
        Cache[text] = translated;
        return translated;
    }

    /// <summary>
    /// Tries, in order, the exact table, the table by trimmed form, and then the interpolation
    /// rules. If nothing fits, the text is returned unchanged, which is what keeps text that is
    /// already English stable across passes.
    /// </summary>
    private static string Lookup(string text)
    {
        // The dictionary uses the default ordinal, case-sensitive comparer. "ALLMÄNT" and
        // "Allmänt" are therefore separate keys, and so are variants that differ only by a
        // trailing colon, an ellipsis or a keyboard hint in brackets.
        if (English.TryGetValue(text, out var translated))
            return translated;
        // A literal padded with spaces resolves through its trimmed form and keeps the padding.
        var padded = text.Trim();
        // The length check skips a second lookup when there was nothing to trim. Example: "
        // Öppna " trims to "Öppna", found as "Open", and Replace swaps it inside the original to
        // give "   Open ". Keys that carry their own padding, such as "   Linjebredd", are already
        // caught by the exact lookup above.
        if (padded.Length != text.Length && English.TryGetValue(padded, out var translatedPadded))
            return text.Replace(padded, translatedPadded);
        // Each rule's Swedish text was escaped and anchored with ^ and $, with every {n} turned
        // into a lazy named group pn that needs at least one character. Singleline lets a capture
        // include line breaks. The first rule that matches in longest-first order decides the
        // result.
        foreach (var (match, template) in Patterns)
        {
            // Example: "Kunde inte öppna a.pdf: Filen är låst" against "Kunde inte öppna {0}:
            // {1}". The lazy p0 stops at the first ": " that still lets the anchored rest match,
            // giving p0 "a.pdf" and p1 "Filen är låst". "Kunde inte öppna: x" has no space before
            // the colon, so it fails here and is matched by "Kunde inte öppna: {0}" instead.
            var m = match.Match(text);
            if (!m.Success)
                continue;
            // Starts from the English template and fills its placeholders from the captures, so
            // the English wording and order come entirely from the template.
            var result = template;
            // Groups p0 to p3 are probed, and the templates here use at most {2}. Asking for a
            // group name the regex lacks returns a group whose Success is false, so the
            // placeholder is skipped rather than causing an error.
            for (int i = 0; i < 4; i++)
            {
                // Captures are looked up by name rather than by position, so a template may use
                // its placeholders in any order relative to the Swedish text.
                var group = m.Groups["p" + i];
                // Each captured value goes back through T and its cache. "Sparat: Kopia" becomes
                // "Saved: Copy", and a capture that is itself a patterned sentence is translated
                // by its own rule. Values that no rule knows, such as file names or sizes, come
                // back unchanged. Replace fills every occurrence of the placeholder.
                if (group != null && group.Success)
                    result = result.Replace("{" + i + "}", T(group.Value));
            }
            // The first matching rule ends the search, even when a later rule would also fit.
            return result;
        }
        // Text that no rule covers is returned as it is, which is also how English strings written
        // back by Translate map to themselves on later passes.
        return text;
    }

    /// <summary>Translates the description parts of a file dialog filter ("PDF-dokument (*.pdf)|*.pdf").</summary>
    public static string Filter(string filter)
    {
        // In Swedish the filter is returned exactly as given, without being split.
        if (!IsEnglish)
            return filter;
        // A dialog filter alternates description|pattern. Example: "PDF-dokument
        // (*.pdf)|*.pdf|Alla filer (*.*)|*.*" becomes "PDF documents (*.pdf)|*.pdf|All files
        // (*.*)|*.*". A filter without any '|' is a single description and is translated whole.
        var parts = filter.Split('|');
        // Only the even indexes, the descriptions, are translated. The odd ones are the wildcard
        // patterns, which must reach the dialog untouched.
        for (int i = 0; i < parts.Length; i += 2)
            parts[i] = T(parts[i]);
        // Rejoins with the same separator, so the number and order of the parts match the input.
        return string.Join("|", parts);
    }

    /// <summary>Test hook: translates with English rules in force.</summary>
    internal static string TranslateForTest(string text)
    {
        // Forces English only for the duration of the call, because Lookup's recursive calls to T
        // return their input unchanged while IsEnglish is false.
        bool was = IsEnglish;
        IsEnglish = true;
        // Calls Lookup directly, so the top-level string bypasses the cache, while captured values
        // still pass through T and both read and fill it. The finally block restores the previous
        // mode even if Lookup throws.
        try { return Lookup(text); }
        finally { IsEnglish = was; }
    }

    /// <summary>
    /// Translates the literal properties of one element — Title, Text, Header, Content, InputGestureText, ToolTip
    /// and the fixed items of a combo box.
    /// </summary>
    private static void Translate(DependencyObject d)
    {
        // Only the first matching case runs. Window comes first because it derives from
        // ContentControl, so a window gets its Title translated and not its Content.
        switch (d)
        {
            case Window w:
            {
                // Each case compares before assigning. Writing a dependency property raises change
                // notifications and can invalidate layout, so when T returns the same string
                // nothing is written, and a pass over a tree that is already English changes no
                // property.
                var translated = T(w.Title);
                if (translated != w.Title)
                    w.Title = translated;
                break;
            }
            // The pattern match skips empty Text, which T would return unchanged anyway.
            case TextBlock t when t.Text is { Length: > 0 } text:
            {
                // Assigning Text replaces the whole Inlines collection with a single run, which
                // would drop the formatting and hyperlinks of a block built from several runs.
                // Blocks under a text input are left alone so that what the input displays is not
                // rewritten.
                var translated = T(text);
                // Only plain blocks (at most one run) outside text input are rewritten
                if (translated != text && t.Inlines.Count <= 1 && !InsideTextInput(t))
                    t.Text = translated;
                break;
            }
            // Covers item controls with headers, such as MenuItem, when the header is a plain
            // string. A header that is an element instead is reached as part of the visual tree
            // once it is realized.
            case HeaderedItemsControl h when h.Header is string header:
            {
                // A MenuItem's header such as "Spara som…" becomes "Save as…". A MenuItem also has
                // its gesture text handled further down, outside this switch.
                var translated = T(header);
                if (translated != header)
                    h.Header = translated;
                break;
            }
            // Covers buttons, labels, check boxes, combo box items and other content controls
            // whose Content is a plain string. Content that is an element is walked as a visual
            // child instead.
            case ContentControl cc when cc.Content is string content && d is not Window:
            {
                // The content string is translated as a whole, so a button with the content
                // "Avbryt" shows "Cancel".
                var translated = T(content);
                if (translated != content)
                    cc.Content = translated;
                break;
            }
        }
        // This and the following checks run after the switch for every element, whichever case was
        // taken. A MenuItem therefore gets both its Header and its shortcut text, for example
        // "Ctrl+Skift+S" becoming "Ctrl+Shift+S".
        if (d is MenuItem { InputGestureText: { Length: > 0 } gesture } mi)
        {
            // Shortcut text goes through the same table as any other string, so only shortcuts
            // listed there change.
            var translated = T(gesture);
            if (translated != gesture)
                mi.InputGestureText = translated;
        }
        // Only string tooltips are handled here. A ToolTip given as an object is shown in its own
        // popup, which is walked as a separate presentation source while it is open.
        if (d is FrameworkElement { ToolTip: string tip } fe)
        {
            // Example: "Skriv ut (Ctrl+P)" becomes "Print (Ctrl+P)" through an exact table entry,
            // because the keyboard hint is part of the key.
            var translated = T(tip);
            if (translated != tip)
                fe.ToolTip = translated;
        }
        // The fixed items of a combo box are translated once per combo box.
        if (d is ComboBox combo && !DoneCombos.TryGetValue(combo, out _))
        {
            // The combo box is recorded before its items are touched, so an exception partway
            // through still leaves it marked and it is not revisited. Items added to it later are
            // not translated by this block.
            DoneCombos.Add(combo, true);
            // Tracks whether any visible item text changed, so the reselection below happens only
            // when it can alter what the closed box shows.
            bool changed = false;
            // Items that are not ComboBoxItem, or whose Content is not a string, are skipped by
            // the test below and keep whatever they display.
            foreach (var item in combo.Items)
            {
                // Only fixed ComboBoxItem entries with string content qualify. A ComboBoxItem that
                // is realized in the open dropdown is also reached by the ContentControl case when
                // its popup is walked.
                if (item is ComboBoxItem cbi && cbi.Content is string content)
                {
                    var translated = T(content);
                    if (translated != content)
                    {
                        // The item object itself is kept, and only its Content is replaced, so its
                        // index, its selection and any Tag stay the same.
                        cbi.Content = translated;
                        changed = true;
                    }
                }
            }
            // A closed, non-editable combo box keeps showing the selection box content taken when
            // the item was selected, so changing the item's Content alone does not update it. An
            // editable combo box shows its Text instead and is left alone. Nothing happens when no
            // item is selected.
            if (changed && combo.SelectedIndex >= 0 && !combo.IsEditable)
            {
                // Select the entry again so the closed box shows its translated content.
                int index = combo.SelectedIndex;
                // Assigning the same index again would not count as a change, so the selection is
                // cleared first. Both assignments raise SelectionChanged, so handlers see a brief
                // deselect and then the same item selected again.
                combo.SelectedIndex = -1;
                // Restores the index saved above, so the selected entry is the same as before, now
                // showing its translated content.
                combo.SelectedIndex = index;
            }
        }
    }

    /// <summary>True when the element sits within a few levels of a text input.</summary>
    private static bool InsideTextInput(DependencyObject? d)
    {
        // Hop 0 is the element itself, so the element and up to five ancestors are checked. A
        // TextBlock six or more levels below a text input counts as outside it. A null parent ends
        // the climb early.
        for (int hops = 0; hops < 6 && d != null; hops++)
        {
            // PasswordBox does not derive from TextBoxBase, which is why it is tested separately
            // from the other text inputs.
            if (d is TextBox or PasswordBox or System.Windows.Controls.Primitives.TextBoxBase)
                return true;
            // Visuals climb through their visual parent. Other objects, such as content elements,
            // climb through their logical parent, because VisualTreeHelper accepts only visuals.
            d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
        }
        // Reached when no text input was found within the hop limit, or when the root of the tree
        // was hit first.
        return false;
    }
}
