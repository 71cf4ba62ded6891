// The page side of the shell (window.trio): the key and barcode-scanner bridges KeyBridge attaches,
// the theme, full screen, printing, focus and file downloads the components call through IJSRuntime.
(function () {
    'use strict';

    // Chords whose browser default (help, reload, find, bookmarks, save...) must not run. The decision is
    // taken at once, before the shell has answered, so it is a fixed list.
    var suppressed = ['Ctrl+L', 'Ctrl+D', 'Ctrl+S', 'Ctrl+Enter', 'Ctrl+Shift+A', 'Ctrl+Shift+N', 'Ctrl+Shift+B',
        'Alt+Enter', 'Alt+1', 'Alt+2', 'Alt+6'];

    // A scanner types a whole code far faster than a hand; gaps longer than this end the burst.
    var scanGapMs = 40;
    var scanMinLength = 4;

    var keysHandler = null;
    var scanHandler = null;
    var scan = { text: '', last: 0 };

    // The chord name the C# side matches: "F2", "Ctrl+L", "Ctrl+Shift+A", "Alt+1", "Escape", "+".
    // Letters and digits are read from the physical key, so an Arabic layout gives the same chord.
    function chordOf(e) {
        var key = e.key;
        if (/^Key[A-Z]$/.test(e.code)) key = e.code.substring(3);
        else if (/^Digit[0-9]$/.test(e.code) && (e.ctrlKey || e.altKey)) key = e.code.substring(5);
        else if (e.code === 'NumpadEnter') key = 'Enter';
        var named = key.length > 1;
        var parts = [];
        if (e.ctrlKey) parts.push('Ctrl');
        if (e.altKey) parts.push('Alt');
        if (e.shiftKey && (e.ctrlKey || e.altKey || named)) parts.push('Shift');
        parts.push(key);
        return parts.join('+');
    }

    function isModifierOnly(e) {
        return e.key === 'Control' || e.key === 'Shift' || e.key === 'Alt' || e.key === 'Meta';
    }

    function isEditable(el) {
        if (!el) return false;
        var tag = el.tagName;
        return tag === 'INPUT' || tag === 'TEXTAREA' || tag === 'SELECT' || el.isContentEditable;
    }

    window.trio = {
        attachKeys: function (ref) {
            window.trio.detachKeys();
            keysHandler = function (e) {
                if (isModifierOnly(e) || e.trioScan) return;
                var chord = chordOf(e);
                if (/^F([1-9]|1[0-2])$/.test(e.key) || suppressed.indexOf(chord) >= 0) e.preventDefault();
                // In the sale screen's scan box, + and - (and Delete) act on the selected line only while
                // the box is empty, and are then not typed into it; within a code (a lot "L-12") they
                // are its characters, or edit it.
                if ((chord === '+' || chord === '-' || chord === 'Delete') && e.target.dataset && e.target.dataset.scanBox) {
                    if (e.target.value) return;
                    e.preventDefault();
                }
                ref.invokeMethodAsync('OnKey', chord);
            };
            document.addEventListener('keydown', keysHandler);
        },

        detachKeys: function () {
            if (keysHandler) document.removeEventListener('keydown', keysHandler);
            keysHandler = null;
        },

        // A burst of characters ended by Enter (or Tab), typed outside any field, is one scanned code.
        // Inside a field (the sale screen's scan box) the field takes the code itself.
        attachScanner: function (ref) {
            window.trio.detachScanner();
            scanHandler = function (e) {
                var now = Date.now();
                if (isEditable(e.target) || e.ctrlKey || e.altKey) { scan.text = ''; return; }
                if (e.key === 'Enter' || e.key === 'Tab') {
                    var code = scan.text;
                    var fast = now - scan.last <= scanGapMs * 3;
                    scan.text = '';
                    if (code.length >= scanMinLength && fast) {
                        e.preventDefault();
                        e.trioScan = true;
                        ref.invokeMethodAsync('OnScan', code);
                    }
                    return;
                }
                if (e.key.length !== 1) return;
                if (now - scan.last > scanGapMs) scan.text = '';
                scan.text += e.key;
                scan.last = now;
            };
            // Capture phase, so a finished scan is marked before the key bridge sees its Enter.
            document.addEventListener('keydown', scanHandler, true);
        },

        detachScanner: function () {
            if (scanHandler) document.removeEventListener('keydown', scanHandler, true);
            scanHandler = null;
            scan.text = '';
        },

        setTheme: function (theme) {
            document.documentElement.setAttribute('data-theme', theme === 'dark' ? 'dark' : 'light');
        },

        toggleFullScreen: function () {
            if (document.fullscreenElement) return document.exitFullscreen();
            if (document.documentElement.requestFullscreen) return document.documentElement.requestFullscreen();
        },

        print: function () {
            window.print();
        },

        focus: function (el, select) {
            if (!el || !el.focus) return;
            el.focus();
            if (select && el.select) el.select();
        },

        focusFirstIn: function (el) {
            if (!el || !el.querySelector) return;
            var first = el.querySelector('input:not([disabled]), select:not([disabled]), textarea:not([disabled]), button:not([disabled]), [tabindex]:not([tabindex="-1"])');
            if (first) first.focus();
        },

        scrollIntoView: function (selector) {
            var el = document.querySelector(selector);
            if (el) el.scrollIntoView({ block: 'nearest' });
        },

        download: function (fileName, contentType, base64) {
            var bytes = Uint8Array.from(atob(base64), function (c) { return c.charCodeAt(0); });
            var url = URL.createObjectURL(new Blob([bytes], { type: contentType }));
            var a = document.createElement('a');
            a.href = url;
            a.download = fileName;
            document.body.appendChild(a);
            a.click();
            a.remove();
            setTimeout(function () { URL.revokeObjectURL(url); }, 1000);
        }
    };
})();
