/*
 * A hand-built Blazor component for editing and sending CAN transmit frames. A CanTxEngine is
 * built once from the Frames parameter and lists the frames as states, and clicking a row makes
 * that state the selected one. The editor controls then write straight into the selected TxFrame,
 * so the table row shows each edit on the next render. Data bytes go one way through FillFromHex,
 * which turns text into bytes, and back through RebuildDataEdit, which turns bytes into text and
 * raises _refreshData. OnAfterRenderAsync then pushes that text into the textarea through the
 * canTx script. Before any row is picked, a placeholder state is shown and marks the editor
 * controls with the is-disabled class.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Text;

namespace BrileTia.Pages.cananalyzer
{
    /// <summary>
    /// Implements IDisposable so that the engine and the interop reference are released when the
    /// component is removed.
    /// </summary>
    public class CanTxView : ComponentBase, IDisposable
    {
        /// <summary>
        /// Created in OnInitialized and handed to canTx.init on the first render, so script can
        /// reach the [JSInvokable] methods. It is disposed in Dispose.
        /// </summary>
        private DotNetObjectReference<CanTxView>? _dotNetRef;

        /// <summary>
        /// Filled by AddElementReferenceCapture while rendering, so it only refers to the textarea
        /// after the first render. That is why every script call that uses it sits in
        /// OnAfterRenderAsync.
        /// </summary>
        private Microsoft.AspNetCore.Components.ElementReference _dataRef;
        /// <summary>
        /// Set by RebuildDataEdit and cleared by the next OnAfterRenderAsync, which then sends
        /// _dataEdit to the textarea.
        /// </summary>
        private bool _refreshData = false;

        private const int DataGroup = 4;   // Separator after every 4 bytes
        /// <summary>
        /// Both values are also written to the textarea as data-group and data-wrap attributes.
        /// DataWidth and DataRows size the textarea from DataWrap.
        /// </summary>
        private const int DataWrap = 32;   // Wrap after 32 bytes

        /// <summary>
        /// Only OnInitialized reads this list, to build the engine. A different list assigned to
        /// the parameter later is not picked up by this code.
        /// </summary>
        [Parameter]
        public List<TxFrame> Frames { get; set; } = new();
        /// <summary>
        /// Raised by SingleShot directly and by the engine's OnSend callback, which is marshalled
        /// through InvokeAsync.
        /// </summary>
        [Parameter] public EventCallback<TxFrame> OnSend { get; set; }
        /// <summary>
        /// Takes a channel number. SelectedIsFd treats a missing callback as "not FD".
        /// </summary>
        [Parameter] public Func<int, bool>? IsChannelFd { get; set; }
        [Inject] IJSRuntime JS { get; set; } = null!;

        /// <summary>
        /// Assigned in OnInitialized. Later members dereference it with the null-forgiving
        /// operator, and only the render loop falls back to an empty list when it is null.
        /// </summary>
        private CanTxEngine? _engine;
        /// <summary>
        /// The placeholder selection shown before any row is picked. It is not in the engine's
        /// list. Its 64-byte Data buffer can hold the largest FD DLC, and IsPlaceholder makes the
        /// controls get the is-disabled class.
        /// </summary>
        private TxState _selected = new TxState
        {
            Frame = new TxFrame
            {
                Channel = 1,
                Id = 0,
                IsExtended = false,
                Dlc = 8,
                Data = new byte[64],
                IsFD = false
            },
            IsPlaceholder = true
        };
        /// <summary>
        /// The formatted hex text for the textarea, built only by RebuildDataEdit.
        /// </summary>
        private string _dataEdit = string.Empty;
        /// <summary>
        /// The ID text as typed. SetId may leave non-hex text here while the frame's Id keeps its
        /// last valid value.
        /// </summary>
        private string _idEdit = string.Empty;
        /// <summary>
        /// Hex text for the fill byte. At most two characters are kept, and "00" is the default.
        /// </summary>
        private string _fillHex = "00";

        protected override void OnInitialized()
        {
            // Must be created before the first render, because OnAfterRenderAsync passes it to
            // canTx.init.
            _dotNetRef = DotNetObjectReference.Create(this);

            _engine = new CanTxEngine(Frames);

            // The engine may raise this from outside a render. InvokeAsync moves the parent
            // callback onto the component's dispatcher.
            _engine.OnSend = async (frame) =>
            {
                await InvokeAsync(() => OnSend.InvokeAsync(frame));
            };
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                // The first render is the earliest point where _dataRef points at a real element.
                await JS.InvokeVoidAsync("canTx.init", _dataRef, _dotNetRef);
            }

            // The textarea gets no value attribute in BuildRenderTree, so its text only changes
            // through this script call after a rebuild.
            if (_refreshData)
            {
                // Cleared before the await, so a render that starts during the call does not send
                // the same text again.
                _refreshData = false;
                await JS.InvokeVoidAsync("canTx.set", _dataRef, _dataEdit);
            }
        }

        public void Dispose()
        {
            // Assumes OnInitialized has run, since _engine is only set there.
            _engine!.Dispose();
            _dotNetRef?.Dispose();
        }

        /// <summary>
        /// Callable from script. It parses the typed text into bytes but does not rebuild
        /// _dataEdit, so the text being typed is not reformatted. StateHasChanged goes through
        /// InvokeAsync because interop calls can arrive outside the dispatcher.
        /// </summary>
        [JSInvokable]
        public void OnDataInput(string value)
        {
            FillFromHex(value);
            InvokeAsync(StateHasChanged);
        }

        private void Toggle(TxFrame frame, bool enabled)
        {
            // The engine is given the frame, not the TxState wrapper.
            _engine!.SetEnabled(frame, enabled);
        }

        private void RunAll()
        {
            _engine!.RunAll();
        }

        private void StopAll()
        {
            _engine!.StopAll();
        }

        /// <summary>
        /// Keeps the engine's own state object instead of a copy, so every later edit changes the
        /// listed frame directly. The ID is shown as 8 hex digits for 29-bit frames and 3 for
        /// 11-bit frames.
        /// </summary>
        private void Select(TxState s)
        {
            _selected = s;
            _selected.IsPlaceholder = false;
            _idEdit = s.Frame.IsExtended ? s.Frame.Id.ToString("X8") : s.Frame.Id.ToString("X3");
            RebuildDataEdit();
        }

        /// <summary>
        /// Writes the first Dlc bytes as two-digit hex. It puts a newline every 32 bytes, " | "
        /// every 4 bytes and a single space elsewhere. For example, Dlc 12 gives "00 01 02 03 | 04
        /// 05 06 07 | 08 09 0A 0B", and Dlc 0 gives an empty string. It then flags the text for the
        /// next render.
        /// </summary>
        private void RebuildDataEdit()
        {
            StringBuilder sb = new();
            for (int i = 0; i < _selected.Frame.Dlc; i++)
            {
                if (i > 0)
                {
                    if (i % DataWrap == 0) sb.Append('\n');
                    else if (i % DataGroup == 0) sb.Append(" | ");
                    else sb.Append(' ');
                }

                sb.Append(_selected.Frame.Data[i].ToString("X2"));
            }
            _dataEdit = sb.ToString();
            _refreshData = true;
        }

        /// <summary>
        /// Width in ch units for one row of at most DataWrap bytes, using 3 characters per byte
        /// minus 2 with a floor of 2. For example, Dlc 8 gives 22ch, Dlc 64 is capped at 32 bytes
        /// and gives 94ch, and Dlc 0 gives 2ch.
        /// </summary>
        private string DataWidth()
        {
            int bytesInRow = Math.Min((int)_selected.Frame.Dlc, DataWrap);
            int chars = Math.Max(bytesInRow * 3 - 2, 2);
            return $"{chars}ch";
        }

        /// <summary>
        /// One row for every started block of 32 bytes, with at least one row. For example, Dlc 8
        /// gives 1, Dlc 48 or 64 gives 2, and Dlc 0 gives 1.
        /// </summary>
        private int DataRows()
        {
            return Math.Max(1, (int)Math.Ceiling(_selected.Frame.Dlc / (double)DataWrap));
        }

        /// <summary>
        /// Runs when the textarea commits a change. It parses the text, then rebuilds it, so the
        /// box is rewritten in the standard grouped form.
        /// </summary>
        private void CommitData(object? value)
        {
            FillFromHex(value?.ToString());
            RebuildDataEdit();
        }

        /// <summary>
        /// Keeps only hex digits, uppercases them and cuts them to Dlc*2 characters. It then reads
        /// the digits two at a time into Data. A trailing single digit becomes its own byte, so
        /// "ABC" with Dlc 8 gives AB 0C 00 00 00 00 00 00. Null or empty input zeroes the whole
        /// buffer.
        /// </summary>
        private void FillFromHex(string? value)
        {
            string hex = new string((value ?? "").Where(c => Uri.IsHexDigit(c)).ToArray()).ToUpperInvariant();
            int maxChars = _selected.Frame.Dlc * 2;
            if (hex.Length > maxChars) hex = hex.Substring(0, maxChars);

            // The whole buffer is cleared, not just Dlc bytes, so bytes with no typed digits and
            // bytes past the DLC become zero.
            Array.Clear(_selected.Frame.Data, 0, _selected.Frame.Data.Length);

            for (int i = 0; i < _selected.Frame.Dlc; i++)
            {
                int pos = i * 2;
                if (pos >= hex.Length) break;
                string pair = hex.Substring(pos, Math.Min(2, hex.Length - pos));
                _selected.Frame.Data[i] = Convert.ToByte(pair, 16);
            }
        }

        /// <summary>
        /// Called after the 29-bit checkbox changes. When switching to 11-bit, an ID above 0x7FF
        /// keeps only its low 11 bits, so 0x1ABCDE becomes 0x4DE. The ID text is then reformatted
        /// to the width of the new mode.
        /// </summary>
        private void OnExtendedChanged()
        {
            if (!_selected.Frame.IsExtended && _selected.Frame.Id > 0x7FF)
                _selected.Frame.Id &= 0x7FF;

            _idEdit = _selected.Frame.IsExtended
                ? _selected.Frame.Id.ToString("X8")
                : _selected.Frame.Id.ToString("X3");
        }

        private void SetId(string? value)
        {
            // Spaces are removed and the text is cut to 3 or 8 characters, matching the input's
            // maxlength.
            string cleaned = (value ?? "").ToUpperInvariant().Replace(" ", "");
            int max = _selected.Frame.IsExtended ? 8 : 3;
            if (cleaned.Length > max) cleaned = cleaned.Substring(0, max);

            // Non-hex text stays visible in the box, but the frame's Id is left unchanged.
            if (!cleaned.All(Uri.IsHexDigit))
            {
                _idEdit = cleaned;
                return;
            }

            _idEdit = cleaned;

            // Empty text passes the hex check but fails TryParse, so Id keeps its value. A value
            // that parses but is out of range, such as "800" in 11-bit mode, is shown but not
            // applied.
            if (uint.TryParse(cleaned, System.Globalization.NumberStyles.HexNumber, null, out uint newId)
                && IsValidCanId(newId, _selected.Frame.IsExtended))
            {
                _selected.Frame.Id = newId;
            }
        }

        /// <summary>
        /// Standard CAN ID ranges: up to 0x7FF for an 11-bit ID and up to 0x1FFFFFFF for a 29-bit
        /// ID.
        /// </summary>
        private static bool IsValidCanId(uint id, bool isExtended)
        {
            return isExtended ? id <= 0x1FFFFFFF : id <= 0x7FF;
        }

        /// <summary>
        /// Classic CAN payload length of 0 to 8 bytes.
        /// </summary>
        private static bool IsValidDlc(int dlc)
        {
            return dlc >= 0 && dlc <= 8;
        }

        // valid FD DLCs: 0..8 then 12,16,20,24,32,48,64
        private static readonly int[] FdDlcValues = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 12, 16, 20, 24, 32, 48, 64 };

        /// <summary>
        /// Picks the allowed lengths by the capability of the selected frame's channel, not by the
        /// frame's IsFD flag. Invalid or non-numeric input is ignored silently. For example, 12 is
        /// accepted on an FD channel but rejected on a classic one, and 9 is rejected on both.
        /// </summary>
        private void SetDlc(string? value)
        {
            if (!int.TryParse(value, out int newDlc)) return;

            if (SelectedIsFd)
            {
                if (!FdDlcValues.Contains(newDlc)) return; // DLC 0..8 then 12,16,20,24,32,48,64
            }
            else
            {
                if (!IsValidDlc(newDlc)) return; // DLC 0..8
            }

            // The cast cannot overflow, since every accepted value is at most 64.
            _selected.Frame.Dlc = (byte)newDlc;
            RebuildDataEdit();
        }

        /// <summary>
        /// Keeps at most two hex characters. Non-hex input leaves the previous value, while empty
        /// input is stored and later makes FillData do nothing.
        /// </summary>
        private void SetFill(string? value)
        {
            string cleaned = (value ?? "").ToUpper().Replace(" ", "");
            if (cleaned.Length > 2) cleaned = cleaned.Substring(0, 2);

            if (!cleaned.All(Uri.IsHexDigit)) return;

            _fillHex = cleaned;
        }

        /// <summary>
        /// Non-numeric input is ignored. Any number below 10, including zero and negative numbers,
        /// is stored as 10 ms.
        /// </summary>
        private void SetPeriod(string? value)
        {
            if (int.TryParse(value, out int p))
            {
                if (p >= 10)
                {
                    _selected.Frame.PeriodMs = p;
                }
                else
                {
                    _selected.Frame.PeriodMs = 10;
                }
            }
        }

        /// <summary>
        /// Parses the fill text as one hex byte, so "F" gives 0x0F. It writes that byte into the
        /// first Dlc positions, zeroes the rest of the buffer and refreshes the textarea.
        /// </summary>
        private void FillData()
        {
            if (string.IsNullOrWhiteSpace(_fillHex)) return;

            // parse hex -> byte
            if (!byte.TryParse(_fillHex, System.Globalization.NumberStyles.HexNumber, null, out byte fillByte))
                return;

            // clear full buffer first
            Array.Clear(_selected.Frame.Data, 0, _selected.Frame.Data.Length);

            // fill bytes based on DLC
            for (int i = 0; i < _selected.Frame.Dlc; i++)
            {
                _selected.Frame.Data[i] = fillByte;
            }

            // refresh display
            RebuildDataEdit();
        }

        /// <summary>
        /// Re-evaluated on every read, so changing the channel changes which DLC control is
        /// rendered and which lengths SetDlc accepts.
        /// </summary>
        private bool SelectedIsFd => IsChannelFd?.Invoke(_selected.Frame.Channel) ?? false;

        /// <summary>
        /// Adds " selected" to the class of the row whose state equals _selected.
        /// </summary>
        private string GetRowClass(TxState s)
        {
            string cls = "can-row";
            return _selected == s ? cls + " selected" : cls;
        }

        private void DeleteSelected()
        {
            // After removal, a fresh placeholder replaces the selection, so the editor no longer
            // points at the deleted frame.
            _engine!.Remove(_selected);
            _selected = new TxState
            {
                Frame = new TxFrame
                {
                    Channel = 1,
                    Id = 0,
                    IsExtended = false,
                    Dlc = 8,
                    Data = new byte[64],
                    Comment = ""
                },
                IsPlaceholder = true
            };
            _idEdit = _selected.Frame.IsExtended
                ? _selected.Frame.Id.ToString("X8")
                : _selected.Frame.Id.ToString("X3");
            RebuildDataEdit();
        }

        /// <summary>
        /// A new frame defaults to channel 1, ID 0, 11-bit, DLC 8 and a 100 ms period. The new
        /// frame is selected by taking the last entry of States, which relies on Add appending its
        /// state there.
        /// </summary>
        private void AddFrame()
        {
            var newFrame = new TxFrame
            {
                Channel = 1,
                Id = 0,
                IsExtended = false,
                Dlc = 8,
                Data = new byte[64],
                PeriodMs = 100
            };

            _engine!.Add(newFrame);
            _selected = _engine.States.Last();
            _idEdit = _selected.Frame.IsExtended
                ? _selected.Frame.Id.ToString("X8")
                : _selected.Frame.Id.ToString("X3");
            RebuildDataEdit();
        }

        private void SingleShot()
        {
            // The FD flag is copied from the channel's capability before sending, so the frame
            // sent matches its channel.
            _selected.Frame.IsFD = SelectedIsFd;

            // The callback is started without being awaited, so Count is incremented right away.
            OnSend.InvokeAsync(_selected.Frame);
            _selected.Count++;
        }

        private void ResetSelectedCount()
        {
            _selected.Count = 0;
        }

        private void ResetAllCounts()
        {
            // Only the engine's states are reset. The placeholder selection is not part of that
            // list.
            foreach (var state in _engine!.States)
                state.Count = 0;
        }

        /// <summary>
        /// Builds the markup by hand: a card holding the frame table and the button sidebar, then
        /// an editor row and a data row. Sequence numbers are fixed for each source position, and
        /// every row in the loop reuses 11 to 48, as the builder expects. Rows carry no key, so the
        /// diff matches them by position.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The header and every row share these eight column widths, one for each cell, so the
            // columns line up.
            string rowColumns = "grid-template-columns:30px 40px 90px 50px 200px 80px 60px 160px";
            // The class is applied to editor controls and to the buttons that act on the
            // selection. Only the Fill button also gets the HTML disabled attribute.
            string disabled = _selected.IsPlaceholder ? "is-disabled" : "";

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "tx-card");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "tx-layout");

            // frame table
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "tx-table");
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "can-view-wrapper");
            builder.AddMarkupContent(8,
                "<div class=\"can-header\" style=\"" + rowColumns + "\">" +
                "<div class=\"can-cell\"></div>" +
                "<div class=\"can-cell\" style=\"justify-self:center\">CH</div>" +
                "<div class=\"can-cell\">ID</div>" +
                "<div class=\"can-cell\" style=\"justify-self:center\">DLC</div>" +
                "<div class=\"can-cell\">DATA</div>" +
                "<div class=\"can-cell\">PERIOD</div>" +
                "<div class=\"can-cell\">COUNT</div>" +
                "<div class=\"can-cell\">COMMENT</div>" +
                "</div>");

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "canTx-scroll-container");
            // Falls back to an empty list when the engine has not been created yet.
            IEnumerable<TxState> states = _engine?.States ?? Enumerable.Empty<TxState>();
            foreach (TxState s in states)
            {
                builder.OpenElement(11, "div");
                builder.AddAttribute(12, "class", GetRowClass(s));
                builder.AddAttribute(13, "style", rowColumns);
                // Each row's handler captures its own loop state, so clicking selects that row.
                builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(s)));

                builder.OpenElement(15, "div");
                builder.AddAttribute(16, "class", "can-cell");
                builder.OpenElement(17, "input");
                builder.AddAttribute(18, "type", "checkbox");
                builder.AddAttribute(19, "checked", s.isRun);
                // For a checkbox the event value is a bool, which is passed on to turn the frame's
                // run on or off.
                builder.AddAttribute(20, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Toggle(s.Frame, (bool)e.Value!)));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(21, "div");
                builder.AddAttribute(22, "class", "can-cell");
                builder.AddAttribute(23, "style", "justify-self:center");
                builder.AddContent(24, s.Frame.Channel);
                builder.CloseElement();

                builder.OpenElement(25, "div");
                builder.AddAttribute(26, "class", "can-cell");
                builder.AddAttribute(27, "style", "justify-self:right");
                builder.AddContent(28, s.Frame.IsExtended ? s.Frame.Id.ToString("X8") : s.Frame.Id.ToString("X3"));
                builder.CloseElement();

                builder.OpenElement(29, "div");
                builder.AddAttribute(30, "class", "can-cell");
                builder.AddAttribute(31, "style", "justify-self:center");
                builder.AddContent(32, s.Frame.Dlc);
                builder.CloseElement();

                builder.OpenElement(33, "div");
                builder.AddAttribute(34, "class", "can-cell");
                builder.AddAttribute(35, "style", "justify-self:left");
                // Shows only the first Dlc bytes, separated by single spaces and without the
                // grouping used in the editor.
                builder.AddContent(36, string.Join(" ", s.Frame.Data.Take(s.Frame.Dlc).Select(x => x.ToString("X2"))));
                builder.CloseElement();

                builder.OpenElement(37, "div");
                builder.AddAttribute(38, "class", "can-cell");
                builder.AddAttribute(39, "style", "justify-self:right");
                builder.AddContent(40, s.Frame.PeriodMs);
                builder.AddMarkupContent(41, " ms");
                builder.CloseElement();

                builder.OpenElement(42, "div");
                builder.AddAttribute(43, "class", "can-cell");
                builder.AddAttribute(44, "style", "justify-self:right");
                builder.AddContent(45, s.Count);
                builder.CloseElement();

                builder.OpenElement(46, "div");
                builder.AddAttribute(47, "class", "can-cell");
                builder.AddContent(48, s.Frame.Comment);
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // sidebar buttons
            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "tx-sidebar");

            builder.OpenElement(51, "button");
            builder.AddAttribute(52, "class", "toolbar-btn " + disabled);
            builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SingleShot));
            builder.AddMarkupContent(54, "<i class=\"fa-regular fa-thumbs-up\"></i> Single Shot");
            builder.CloseElement();

            builder.OpenElement(55, "button");
            builder.AddAttribute(56, "class", "toolbar-btn " + disabled);
            builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetSelectedCount));
            builder.AddMarkupContent(58, "<i class=\"fa-brands fa-creative-commons-zero\"></i> Reset Cnt.");
            builder.CloseElement();

            builder.OpenElement(59, "button");
            builder.AddAttribute(60, "class", "toolbar-btn");
            builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddFrame));
            builder.AddMarkupContent(62, "<i class=\"fa-solid fa-square-plus\"></i> Add Frame");
            builder.CloseElement();

            builder.OpenElement(63, "button");
            builder.AddAttribute(64, "class", "toolbar-btn");
            builder.AddAttribute(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetAllCounts));
            builder.AddMarkupContent(66, "<i class=\"fa-brands fa-creative-commons-zero\"></i> Reset All Cnt.");
            builder.CloseElement();

            builder.OpenElement(67, "button");
            builder.AddAttribute(68, "class", "toolbar-btn " + disabled);
            builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteSelected));
            builder.AddMarkupContent(70, "<i class=\"fa fa-trash\"></i> Delete Frame");
            builder.CloseElement();

            builder.OpenElement(71, "button");
            builder.AddAttribute(72, "class", "toolbar-btn");
            builder.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RunAll));
            builder.AddMarkupContent(74, "<i class=\"fas fa-running\"></i> Run All");
            builder.CloseElement();

            // An empty label used as a spacer before the Stop All button.
            builder.AddMarkupContent(75, "<label>&nbsp;</label>");

            builder.OpenElement(76, "button");
            builder.AddAttribute(77, "class", "toolbar-btn");
            builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StopAll));
            builder.AddMarkupContent(79, "<i class=\"fas fa-stop\"></i> Stop All");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            // editor, first row
            builder.OpenElement(80, "div");
            builder.AddAttribute(81, "class", "tx-editor-grid");

            builder.OpenElement(82, "div");
            builder.AddAttribute(83, "class", "field");
            builder.AddMarkupContent(84, "<label>CH</label>");
            builder.OpenElement(85, "select");
            builder.AddAttribute(86, "class", "input small " + disabled);
            builder.AddAttribute(87, "style", "width:48px");
            builder.AddAttribute(88, "value", BindConverter.FormatValue(_selected.Frame.Channel));
            // The standard binding pattern: the binder converts the selected option text to int,
            // and SetUpdatesAttributeName marks value as the attribute the event updates. Only
            // channels 1 and 2 are offered.
            builder.AddAttribute(89, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => _selected.Frame.Channel = value, _selected.Frame.Channel));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(90, "option");
            builder.AddAttribute(91, "value", "1");
            builder.AddContent(92, "1");
            builder.CloseElement();
            builder.OpenElement(93, "option");
            builder.AddAttribute(94, "value", "2");
            builder.AddContent(95, "2");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(96, "div");
            builder.AddAttribute(97, "class", "field");
            builder.AddMarkupContent(98, "<label>29 BIT</label>");
            builder.OpenElement(99, "div");
            builder.AddAttribute(100, "class", "checkbox-field " + disabled);
            builder.OpenElement(101, "input");
            builder.AddAttribute(102, "type", "checkbox");
            builder.AddAttribute(103, "checked", BindConverter.FormatValue(_selected.Frame.IsExtended));
            // The flag is set first, so OnExtendedChanged sees the new mode when it masks and
            // reformats the ID.
            builder.AddAttribute(104, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) =>
            {
                _selected.Frame.IsExtended = value;
                OnExtendedChanged();
            }, _selected.Frame.IsExtended));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(105, "div");
            builder.AddAttribute(106, "class", "field");
            builder.AddMarkupContent(107, "<label>ID</label>");
            builder.OpenElement(108, "input");
            builder.AddAttribute(109, "class", "input small " + disabled);
            // The width and maxlength follow the mode, 3 hex digits for 11-bit and 8 for 29-bit,
            // which matches the cut in SetId.
            builder.AddAttribute(110, "style", "width:" + (_selected.Frame.IsExtended ? "11ch" : "6ch"));
            builder.AddAttribute(111, "value", _idEdit);
            builder.AddAttribute(112, "maxlength", _selected.Frame.IsExtended ? 8 : 3);
            // Each keystroke goes through SetId, so the Id is updated as soon as the text forms a
            // valid value.
            builder.AddAttribute(113, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetId(e.Value?.ToString())));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(114, "div");
            builder.AddAttribute(115, "class", "field");
            builder.AddMarkupContent(116, "<label>DLC</label>");
            // An FD channel gets a drop-down limited to FdDlcValues. A classic channel gets a
            // one-character text box, where SetDlc rejects 9 and any non-digit.
            if (SelectedIsFd)
            {
                builder.OpenElement(117, "select");
                builder.AddAttribute(118, "class", "input small " + disabled);
                builder.AddAttribute(119, "style", "width:56px");
                builder.AddAttribute(120, "value", _selected.Frame.Dlc);
                builder.AddAttribute(121, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetDlc(e.Value?.ToString())));
                foreach (int dlc in FdDlcValues)
                {
                    builder.OpenElement(122, "option");
                    builder.AddAttribute(123, "value", dlc);
                    builder.AddContent(124, dlc);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(125, "input");
                builder.AddAttribute(126, "class", "input small " + disabled);
                builder.AddAttribute(127, "style", "width:42px");
                builder.AddAttribute(128, "value", _selected.Frame.Dlc);
                builder.AddAttribute(129, "maxlength", "1");
                builder.AddAttribute(130, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetDlc(e.Value?.ToString())));
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(131, "div");
            builder.AddAttribute(132, "class", "field");
            builder.AddMarkupContent(133, "<label>PERIOD (ms)</label>");
            builder.OpenElement(134, "input");
            builder.AddAttribute(135, "class", "input small " + disabled);
            builder.AddAttribute(136, "style", "width:72px");
            builder.AddAttribute(137, "value", _selected.Frame.PeriodMs);
            // Each keystroke goes through SetPeriod, so values under 10 are stored as 10 while
            // typing.
            builder.AddAttribute(138, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetPeriod(e.Value?.ToString())));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(139, "div");
            builder.AddAttribute(140, "class", "field");
            builder.AddMarkupContent(141, "<label>VALUE</label>");
            builder.OpenElement(142, "input");
            builder.AddAttribute(143, "class", "input small " + disabled);
            builder.AddAttribute(144, "style", "width:48px");
            builder.AddAttribute(145, "maxlength", "2");
            builder.AddAttribute(146, "value", _fillHex);
            // Each keystroke goes through SetFill, which keeps the last valid hex text.
            builder.AddAttribute(147, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetFill(e.Value?.ToString())));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(148, "div");
            builder.AddAttribute(149, "class", "field actions");
            builder.AddMarkupContent(150, "<label>&nbsp;</label>");
            builder.OpenElement(151, "button");
            builder.AddAttribute(152, "class", "toolbar-btn " + disabled);
            builder.AddAttribute(153, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, FillData));
            // Unlike the other placeholder-dependent buttons, this one is actually disabled while
            // no frame is selected.
            builder.AddAttribute(154, "disabled", _selected.IsPlaceholder);
            builder.AddMarkupContent(155, "<i class=\"fa-solid fa-fill\"></i> Fill");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(156, "div");
            builder.AddAttribute(157, "class", "field");
            builder.AddMarkupContent(158, "<label>COMMENT</label>");
            builder.OpenElement(159, "input");
            builder.AddAttribute(160, "class", "input " + disabled);
            builder.AddAttribute(161, "style", "width:220px");
            builder.AddAttribute(162, "value", BindConverter.FormatValue(_selected.Frame.Comment));
            // Bound on change, so the comment is stored when the field commits rather than on each
            // keystroke.
            builder.AddAttribute(163, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _selected.Frame.Comment = value, _selected.Frame.Comment));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            // editor, data row
            builder.OpenElement(164, "div");
            builder.AddAttribute(165, "class", "tx-editor-grid second-row");
            builder.OpenElement(166, "div");
            builder.AddAttribute(167, "class", "field data-group");
            builder.AddMarkupContent(168, "<label>DATA</label>");
            // The textarea has no value attribute, so its text is only set through canTx.set. The
            // data-maxbytes, data-group and data-wrap attributes pass the current limits to the
            // script, and committing a change goes through CommitData.
            builder.OpenElement(169, "textarea");
            builder.AddAttribute(170, "class", "input data-mask " + disabled);
            builder.AddAttribute(171, "style", "width:" + DataWidth());
            builder.AddAttribute(172, "rows", DataRows());
            builder.AddAttribute(173, "data-maxbytes", _selected.Frame.Dlc);
            builder.AddAttribute(174, "data-group", DataGroup);
            builder.AddAttribute(175, "data-wrap", DataWrap);
            builder.AddAttribute(176, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => CommitData(e.Value)));
            // Captures the element reference on every render, which OnAfterRenderAsync then uses
            // for its script calls.
            builder.AddElementReferenceCapture(177, reference => _dataRef = reference);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
    }
}
