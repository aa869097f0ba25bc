/*
 * Holds byte arrays in memory under generated string ids and lets callers edit single bytes
 * without touching the loaded array. Edits go through ChangeByte into a per-file map of positions
 * whose value differs from the original, and GetByteAt reads that map before the array;
 * GetFileDataWithModifications overlays it on a copy to produce the edited bytes. Each recorded
 * edit pushes an UndoRedoAction, and Undo and Redo move actions between two per-file stacks and
 * reapply them through ChangeByte with recording switched off. All four dictionaries are keyed by
 * the same file id, and UnloadFile drops that id from each of them together.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace BrileTia.Services
{
    public class HexFile
    {
        public string FileName { get; set; } = "";
        public byte[] Data { get; set; } = Array.Empty<byte>();
    }

    public class HexEditorService
    {
        private readonly Dictionary<string, HexFile> files = new();
        /// <summary>
        /// ChangeByte keeps an entry here only while its value differs from file.Data at that
        /// position, so the count equals the number of bytes that currently differ.
        /// </summary>
        private readonly Dictionary<string, Dictionary<int, byte>> modifiedBytesPerFile = new();
        private readonly Dictionary<string, Stack<UndoRedoAction>> undoStacks = new();
        private readonly Dictionary<string, Stack<UndoRedoAction>> redoStacks = new();

        public void ChangeByte(string fileId, int position, byte value, bool recordUndo = true)
        {
            if (!files.TryGetValue(fileId, out var file))
                throw new InvalidOperationException($"File {fileId} not loaded");

            // Reading the current value first means an out-of-range position throws from the array
            // index before any stack or map is changed.
            var currentValue = GetByteAt(fileId, position);
            // Setting a byte to its present value records nothing, so no empty undo step is
            // created.
            if (currentValue == value)
                return; // no change

            // Record for undo/redo (but NOT during undo/redo operations)
            if (recordUndo)
            {
                if (!undoStacks.ContainsKey(fileId))
                    undoStacks[fileId] = new Stack<UndoRedoAction>();
                
                undoStacks[fileId].Push(new UndoRedoAction(fileId, position, currentValue, value));
                
                // Clear redo stack when new edit is made
                if (redoStacks.ContainsKey(fileId))
                    redoStacks[fileId].Clear();
            }

            // If we're going back to the original file value, remove the modification entry
            if (file.Data[position] == value)
            {
                // Restore original value - remove from modified dictionary
                if (modifiedBytesPerFile.TryGetValue(fileId, out var modifiedDict))
                {
                    modifiedDict.Remove(position);
                    // Keep empty dictionaries for efficiency - no cleanup needed
                }
            }
            else
            {
                // Value is different from original - add/update modification
                if (!modifiedBytesPerFile.ContainsKey(fileId))
                {
                    modifiedBytesPerFile[fileId] = new Dictionary<int, byte>();
                }
                modifiedBytesPerFile[fileId][position] = value;
            }
        }

        public bool IsByteModified(string fileId, int position)
        {
            return modifiedBytesPerFile.TryGetValue(fileId, out var modifiedDict) && 
                   modifiedDict.ContainsKey(position);
        }

        public byte GetByteAt(string fileId, int position)
        {
            // First check for modified values within this file
            if (modifiedBytesPerFile.TryGetValue(fileId, out var modifiedDict) && 
                modifiedDict.TryGetValue(position, out var modifiedValue))
            {
                return modifiedValue;
            }

            // Then check actual file data
            if (!files.TryGetValue(fileId, out var file))
                throw new InvalidOperationException($"File {fileId} not loaded");
            
            // Reached only when the position has no edit; a position outside the array throws
            // IndexOutOfRangeException.
            return file.Data[position];
        }

        public int GetFileLength(string fileId)
        {
            // Returns 0 for an unknown id instead of throwing, unlike ChangeByte, GetByteAt,
            // GenerateHexRows and GetFileDataWithModifications.
            return files.TryGetValue(fileId, out var file) ? file.Data.Length : 0;
        }

        public string LoadFile(byte[] data, string filename)
        {
            var fileId = Guid.NewGuid().ToString();
            // The given array is stored by reference, so later changes the caller makes to it
            // change the original data too; loading the same bytes twice gives two unrelated ids.
            files[fileId] = new HexFile { FileName = filename, Data = data };
            return fileId;
        }

        public List<HexRow> GenerateHexRows(string fileId)
        {
            if (!files.TryGetValue(fileId, out var file))
                throw new InvalidOperationException($"File {fileId} not loaded");

            var rows = new List<HexRow>();
            var bytesPerRow = 16;
            // Rows hold 16 bytes, rounded up: 40 bytes give 3 rows with the last holding 8, and an
            // empty file gives no rows.
            var totalRows = (int)Math.Ceiling(file.Data.Length / (double)bytesPerRow);

            for (int row = 0; row < totalRows; row++)
            {
                var start = row * bytesPerRow;
                // Rows are cut from file.Data only, so they show original bytes and ignore edits
                // held in the modified map.
                var length = Math.Min(bytesPerRow, file.Data.Length - start);
                var rowBytes = new byte[length];
                Array.Copy(file.Data, start, rowBytes, 0, length);

                // Generate ASCII representation
                var ascii = new StringBuilder(bytesPerRow);
                for (int i = 0; i < length; i++)
                {
                    var b = rowBytes[i];
                    // Printable ASCII 32 to 126 is shown as itself and every other byte as a dot,
                    // one character per byte.
                    ascii.Append((b >= 32 && b <= 126) ? (char)b : '.');
                }

                rows.Add(new HexRow(row, start, rowBytes, ascii.ToString()));
            }

            return rows;
        }

        public HexFile? GetFile(string fileId)
        {
            return files.TryGetValue(fileId, out var file) ? file : null;
        }

        // Method to clean up resources when a file is no longer needed
        public void UnloadFile(string fileId)
        {
            files.Remove(fileId);
            modifiedBytesPerFile.Remove(fileId);
            undoStacks.Remove(fileId);
            redoStacks.Remove(fileId);
        }

        public byte[] GetFileDataWithModifications(string fileId)
        {
            if (!files.TryGetValue(fileId, out var file))
                throw new InvalidOperationException($"File {fileId} not loaded");
            
            // Create a copy of the original data
            var modifiedData = new byte[file.Data.Length];
            // The copy keeps the loaded array unchanged, so edits can still be compared with, and
            // reverted to, the original.
            Array.Copy(file.Data, modifiedData, file.Data.Length);
            
            // Apply all modifications for this specific file
            if (modifiedBytesPerFile.TryGetValue(fileId, out var modifiedDict))
            {
                foreach (var (position, newValue) in modifiedDict)
                {
                    modifiedData[position] = newValue;
                }
            }
            
            return modifiedData;
        }

        public int GetModificationCount(string fileId)
        {
            return modifiedBytesPerFile.TryGetValue(fileId, out var modifiedDict) ? modifiedDict.Count : 0;
        }

        #region Undo/Redo Operations

        public bool CanUndo(string fileId)
        {
            return undoStacks.TryGetValue(fileId, out var undoStack) && undoStack.Count > 0;
        }

        public bool CanRedo(string fileId)
        {
            return redoStacks.TryGetValue(fileId, out var redoStack) && redoStack.Count > 0;
        }

        public int GetUndoCount(string fileId)
        {
            return undoStacks.TryGetValue(fileId, out var undoStack) ? undoStack.Count : 0;
        }

        public int GetRedoCount(string fileId)
        {
            return redoStacks.TryGetValue(fileId, out var redoStack) ? redoStack.Count : 0;
        }

        public UndoRedoAction? Undo(string fileId)
        {
            if (!undoStacks.TryGetValue(fileId, out var undoStack) || undoStack.Count == 0)
                return null;

            // Popping before ChangeByte and then pushing onto redo moves the action between
            // stacks, so repeated Undo and Redo walk back and forth through the same history.
            var action = undoStack.Pop();
            
            // Explicitly set the byte to the old value (don't record for undo again)
            ChangeByte(fileId, action.Position, action.OldValue, false);

            // Push to redo stack
            if (!redoStacks.ContainsKey(fileId))
                redoStacks[fileId] = new Stack<UndoRedoAction>();
            redoStacks[fileId].Push(action);

            return action;
        }

        public UndoRedoAction? Redo(string fileId)
        {
            if (!redoStacks.TryGetValue(fileId, out var redoStack) || redoStack.Count == 0)
                return null;

            var action = redoStack.Pop();
            
            // Explicitly set the byte to the new value (don't record for undo again)
            ChangeByte(fileId, action.Position, action.NewValue, false);

            // Push to undo stack
            if (!undoStacks.ContainsKey(fileId))
                undoStacks[fileId] = new Stack<UndoRedoAction>();
            undoStacks[fileId].Push(action);

            return action;
        }

        public void ClearUndoRedoHistory(string fileId)
        {
            // Only the stacks are emptied; edits in the modified map stay, so the file keeps its
            // current bytes with no way back to earlier ones.
            if (undoStacks.ContainsKey(fileId))
                undoStacks[fileId].Clear();
            if (redoStacks.ContainsKey(fileId))
                redoStacks[fileId].Clear();
        }

        #endregion
    }
}
