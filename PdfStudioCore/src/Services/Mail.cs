/*
 * Hands a file to the default mail program as an attachment through Simple MAPI. ComposeAsync runs
 * the call on a dedicated STA background thread and completes its task with the result or the
 * exception. Send marshals the attachment description to unmanaged memory, calls MAPISendMailW
 * with logon-UI and dialog flags, and maps the return code to a MailResult.
 */
using System.Runtime.InteropServices;

namespace PdfStudio.Core.Services;

public enum MailResult { Opened, Cancelled, NoMailProgram }

/// <summary>Lämnar en fil till användarens e-postprogram som bilaga (Simple MAPI i Windows).</summary>
public static class Mail
{
    public static Task<MailResult> ComposeAsync(string file, string name)
    {
        if (!OperatingSystem.IsWindows()) return Task.FromResult(MailResult.NoMailProgram);
        var tcs = new TaskCompletionSource<MailResult>();
        // MAPI wants a single-threaded apartment and may block until the compose window closes.
        var thread = new Thread(() =>
        {
            try { tcs.SetResult(Send(file, name)); }
            catch (Exception ex) { tcs.SetException(ex); }
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return tcs.Task;
    }

    private static MailResult Send(string file, string name)
    {
        // A Position of all ones tells MAPI not to place the attachment inside the body text. The
        // display name gets ".pdf" appended, so name should come without an extension.
        var attachment = new MapiFileDesc { Position = uint.MaxValue, PathName = file, FileName = name + ".pdf" };
        var files = Marshal.AllocHGlobal(Marshal.SizeOf<MapiFileDesc>());
        try
        {
            // The old-content flag is false because the block was just allocated and holds nothing
            // to free.
            Marshal.StructureToPtr(attachment, files, false);
            var message = new MapiMessage { Subject = name, FileCount = 1, Files = files };
            var rc = MAPISendMailW(0, 0, ref message, MAPI_LOGON_UI | MAPI_DIALOG, 0);
            // Every code other than success or user abort, such as no configured mail client, is
            // reported as NoMailProgram.
            return rc switch { 0 => MailResult.Opened, MAPI_USER_ABORT => MailResult.Cancelled, _ => MailResult.NoMailProgram };
        }
        finally
        {
            // DestroyStructure frees the two strings the marshaller allocated, and only then is
            // the block itself released.
            Marshal.DestroyStructure<MapiFileDesc>(files);
            Marshal.FreeHGlobal(files);
        }
    }

    private const uint MAPI_LOGON_UI = 0x1, MAPI_DIALOG = 0x8, MAPI_USER_ABORT = 1;

    /// <summary>
    /// Field order and types mirror the native MapiMessageW layout. Reordering them breaks the
    /// call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MapiMessage
    {
        public uint Reserved;
        public string? Subject, NoteText, MessageType, DateReceived, ConversationId;
        public uint Flags;
        public nint Originator;
        public uint RecipCount;
        public nint Recips;
        public uint FileCount;
        public nint Files;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MapiFileDesc
    {
        public uint Reserved, Flags, Position;
        public string? PathName, FileName;
        public nint FileType;
    }

    [DllImport("mapi32.dll", CharSet = CharSet.Unicode)]
    private static extern uint MAPISendMailW(nint session, nint uiParam, ref MapiMessage message, uint flags, uint reserved);
}
