/* Hex editor (/hexEditor) browser helpers called through IJSRuntime by Pages/hexEditor/Index.razor.cs
   and HexView.razor.cs. Plain script: every function is a global on window. */
(function () {
    'use strict';

    var ROW_HEIGHT = 22; // HexView ROW_HEIGHT / Virtualize ItemSize
    var keyHandler = null;
    var lastWrapper = null; // the .hex-view-wrapper the user last clicked or typed in

    function isTextEntry(el) {
        if (!el) return false;
        var tag = el.tagName;
        return tag === 'INPUT' || tag === 'TEXTAREA' || tag === 'SELECT' || el.isContentEditable;
    }

    // The element that actually scrolls for a hex view: its .hex-scroll-container, or the first
    // scrollable ancestor (the one Virtualize listens to).
    function scrollerOf(wrapper) {
        if (!wrapper) return null;
        var start = wrapper.querySelector('.hex-scroll-container') || wrapper;
        for (var el = start; el && el !== document.body; el = el.parentElement) {
            var oy = getComputedStyle(el).overflowY;
            if (oy === 'auto' || oy === 'scroll') return el;
        }
        return document.scrollingElement || document.documentElement;
    }

    function rowHeight(wrapper) {
        var row = wrapper && wrapper.querySelector('.hex-scroll-container .hex-row');
        var h = row ? row.getBoundingClientRect().height : 0;
        return h > 0 ? h : ROW_HEIGHT;
    }

    function remember(e) {
        var w = e.target && e.target.closest ? e.target.closest('.hex-view-wrapper') : null;
        if (w) lastWrapper = w;
    }
    document.addEventListener('mousedown', remember, true);
    document.addEventListener('keydown', remember, true);

    // Focus the editing input of the hex view the user is working in (both panels may have one).
    function focusEditing(selector) {
        var inputs = document.querySelectorAll(selector);
        if (inputs.length === 0) return;
        var input = inputs[0];
        for (var i = 0; i < inputs.length; i++) {
            if (lastWrapper && lastWrapper.contains(inputs[i])) { input = inputs[i]; break; }
        }
        input.focus();
        input.select();
    }

    // Ctrl/Cmd+Z undo, Ctrl/Cmd+Y or Ctrl/Cmd+Shift+Z redo, Ctrl/Cmd+C copy, Ctrl/Cmd+V paste of
    // the hex selection. Keys typed into inputs (search boxes, byte editors) keep their native use.
    window.registerHexEditorKeyHandler = function (dotNetRef) {
        window.unregisterHexEditorKeyHandler();
        keyHandler = function (e) {
            if (!(e.ctrlKey || e.metaKey) || e.altKey || isTextEntry(e.target)) return;
            var key = (e.key || '').toLowerCase();
            var method = null;
            if (key === 'z') method = e.shiftKey ? 'HandleRedoShortcut' : 'HandleUndoShortcut';
            else if (key === 'y') method = 'HandleRedoShortcut';
            else if (key === 'c' && !e.shiftKey) method = 'HandleCopyShortcut';
            else if (key === 'v' && !e.shiftKey) method = 'HandlePasteShortcut';
            if (!method) return;
            e.preventDefault();
            dotNetRef.invokeMethodAsync(method).catch(function (err) { console.error(method, err); });
        };
        document.addEventListener('keydown', keyHandler);
    };

    window.unregisterHexEditorKeyHandler = function () {
        if (keyHandler) document.removeEventListener('keydown', keyHandler);
        keyHandler = null;
    };

    // A file dropped on a zone is handed to its <input type=file>; the change event makes Blazor's
    // InputFile raise OnChange. A click on the zone outside the input opens the picker. The
    // listeners sit on the document, so a zone drawn again after "Close file" keeps working.
    var zoneInputs = new WeakMap();
    var zonesHooked = false;

    function zoneOf(e) {
        var zone = e.target && e.target.closest ? e.target.closest('.file-dropzone') : null;
        if (!zone) return null;
        var input = zoneInputs.get(zone) || zone.querySelector('input[type=file]');
        return input && input.isConnected ? { zone: zone, input: input } : null;
    }

    window.initDropZone = function (zone, input) {
        if (zone && input) zoneInputs.set(zone, input);
        if (zonesHooked) return;
        zonesHooked = true;
        document.addEventListener('dragover', function (e) { if (zoneOf(e)) e.preventDefault(); });
        document.addEventListener('drop', function (e) {
            var z = zoneOf(e);
            if (!z) return;
            e.preventDefault();
            var files = e.dataTransfer && e.dataTransfer.files;
            if (!files || files.length === 0) return;
            var dt = new DataTransfer();
            dt.items.add(files[0]);
            z.input.files = dt.files;
            z.input.dispatchEvent(new Event('change', { bubbles: true }));
        });
        document.addEventListener('click', function (e) {
            var z = zoneOf(e);
            if (z && e.target !== z.input) z.input.click();
        });
    };

    // Scroll the left (isLeft true) or right panel so that the 16-byte row is at the top.
    window.scrollHexToRow = function (isLeft, row) {
        var slots = document.querySelectorAll('.hex-view-slot');
        var slot = slots[isLeft ? 0 : 1];
        var wrapper = slot && slot.querySelector('.hex-view-wrapper');
        var scroller = scrollerOf(wrapper);
        if (scroller) scroller.scrollTop = row * rowHeight(wrapper);
    };

    window.scrollHexView = function (el, px) {
        var scroller = scrollerOf(el);
        if (scroller) scroller.scrollTop = px;
    };

    window.readFromClipboard = function () {
        return navigator.clipboard.readText();
    };

    window.downloadFile = function (name, base64) {
        var bin = atob(base64);
        var bytes = new Uint8Array(bin.length);
        for (var i = 0; i < bin.length; i++) bytes[i] = bin.charCodeAt(i);
        var url = URL.createObjectURL(new Blob([bytes], { type: 'application/octet-stream' }));
        var a = document.createElement('a');
        a.href = url;
        a.download = name || 'download.bin';
        document.body.appendChild(a);
        a.click();
        a.remove();
        setTimeout(function () { URL.revokeObjectURL(url); }, 1000);
    };

    window.focusAndSelectHexInput = function () { focusEditing('input.hex-byte.editing'); };
    window.focusAndSelectAsciiInput = function () { focusEditing('input.ascii-char.editing'); };
})();
