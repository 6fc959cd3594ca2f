// A replacement of WinForms' Clipboard: text goes through SDL2's clipboard once the game window exists, and is
// kept in this process while SDL has no video running (tests, the headless start).
namespace System.Windows.Forms {
    public enum TextDataFormat {
        Text = 0,
        UnicodeText = 1,
    }

    public static class Clipboard {
        static string text = "";

        public static void SetText(string text) => SetText(text, TextDataFormat.UnicodeText);

        // Plain and Unicode text are the same UTF-8 text here. As in WinForms, empty text is refused.
        public static void SetText(string text, TextDataFormat format) {
            if (string.IsNullOrEmpty(text))
                throw new ArgumentNullException(nameof(text));
            if (Sdl.Video) {
                if (Sdl.SDL_SetClipboardText(text) != 0)
                    throw new InvalidOperationException("The clipboard could not be set.");
                return;
            }
            Clipboard.text = text;
        }

        public static string GetText() => GetText(TextDataFormat.UnicodeText);

        public static string GetText(TextDataFormat format) {
            if (!Sdl.Video)
                return text;
            if (Sdl.SDL_HasClipboardText() == 0)
                return "";
            IntPtr pointer = Sdl.SDL_GetClipboardText();
            try {
                return Runtime.InteropServices.Marshal.PtrToStringUTF8(pointer) ?? "";
            } finally {
                Sdl.SDL_free(pointer);
            }
        }
    }
}
