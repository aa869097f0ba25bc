namespace BrileTia.Services
{
    /// <summary>
    /// One 16-byte line of the hex view: its row number, the file offset of its first byte, the
    /// loaded bytes (the last row may be shorter) and their ASCII column text.
    /// </summary>
    public record HexRow(int RowIndex, int StartOffset, byte[] Bytes, string Ascii);

    /// <summary>
    /// One recorded byte edit: undo writes OldValue back at Position, redo writes NewValue.
    /// </summary>
    public record UndoRedoAction(string FileId, int Position, byte OldValue, byte NewValue);
}
