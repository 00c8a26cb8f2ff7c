using System.Runtime.InteropServices;

namespace SolveRen;

/// <summary>net48 的 TextBox 没有 PlaceholderText：用系统提示文字（cue banner）补上。</summary>
internal static class TextBoxCompat
{
    private const int EM_SETCUEBANNER = 0x1501;

    [DllImport("user32.dll", EntryPoint = "SendMessageW", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

    extension(TextBox box)
    {
        public string PlaceholderText
        {
            set
            {
                // 句柄建好后才能设提示文字；尚未创建时等 HandleCreated 再设
                if (box.IsHandleCreated) SendMessage(box.Handle, EM_SETCUEBANNER, IntPtr.Zero, value);
                else box.HandleCreated += (_, _) => SendMessage(box.Handle, EM_SETCUEBANNER, IntPtr.Zero, value);
            }
        }
    }
}
