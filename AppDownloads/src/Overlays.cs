using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace App.Downloads {
    /// <summary>
    /// A click-through layered window that shows a captured frame with its own alpha while the
    /// companion moves; it owns the bitmap.
    /// </summary>
    internal sealed class LayeredOverlay : Form {
        [StructLayout(LayoutKind.Sequential)] private struct NativePoint { public int X, Y; }
        [StructLayout(LayoutKind.Sequential)] private struct NativeSize { public int Width, Height; }
        [StructLayout(LayoutKind.Sequential)] private struct Blend { public byte Op, Flags, Alpha, Format; }
        [DllImport("user32.dll", EntryPoint = "UpdateLayeredWindow")] private static extern bool UpdateLayeredWindow(IntPtr hWnd, IntPtr screen, ref NativePoint position, ref NativeSize size, IntPtr source, ref NativePoint sourcePosition, int key, ref Blend blend, int flags);
        [DllImport("gdi32.dll", EntryPoint = "CreateCompatibleDC")] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
        [DllImport("gdi32.dll", EntryPoint = "SelectObject")] private static extern IntPtr SelectObject(IntPtr dc, IntPtr value);
        [DllImport("gdi32.dll", EntryPoint = "DeleteObject")] private static extern bool DeleteObject(IntPtr value);
        [DllImport("gdi32.dll", EntryPoint = "DeleteDC")] private static extern bool DeleteDC(IntPtr dc);
        private readonly Bitmap frame;
        private readonly Point position;

        internal LayeredOverlay(Bitmap bitmap, Point location) {
            frame = bitmap; position = location;
            FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true; StartPosition = FormStartPosition.Manual;
            Bounds = new Rectangle(location, bitmap.Size);
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        // WS_EX_LAYERED, WS_EX_TRANSPARENT, WS_EX_TOOLWINDOW and WS_EX_NOACTIVATE.
        protected override CreateParams CreateParams { get { CreateParams p = base.CreateParams; p.ExStyle |= 0x00080000 | 0x00000020 | 0x00000080 | 0x08000000; return p; } }

        /// <summary>
        /// Puts the frame on screen before the window is shown; false when it cannot, or when the
        /// caller asks for a failure.
        /// </summary>
        internal bool TryPresent(bool fail) {
            if (fail) return false;
            IntPtr memory = IntPtr.Zero, bitmap = IntPtr.Zero, old = IntPtr.Zero;
            try {
                memory = CreateCompatibleDC(IntPtr.Zero);
                bitmap = frame.GetHbitmap(Color.FromArgb(0));
                old = SelectObject(memory, bitmap);
                NativePoint target = new NativePoint { X = position.X, Y = position.Y }, origin = new NativePoint();
                NativeSize size = new NativeSize { Width = frame.Width, Height = frame.Height };
                // AC_SRC_OVER with per-pixel alpha (AC_SRC_ALPHA), drawn with ULW_ALPHA.
                Blend blend = new Blend { Op = 0, Flags = 0, Alpha = 255, Format = 1 };
                return UpdateLayeredWindow(Handle, IntPtr.Zero, ref target, ref size, memory, ref origin, 0, ref blend, 2);
            }
            catch (DllNotFoundException) { return false; }
            catch (EntryPointNotFoundException) { return false; }
            finally {
                if (old != IntPtr.Zero) SelectObject(memory, old);
                if (bitmap != IntPtr.Zero) DeleteObject(bitmap);
                if (memory != IntPtr.Zero) DeleteDC(memory);
            }
        }

        protected override void Dispose(bool disposing) { if (disposing) frame.Dispose(); base.Dispose(disposing); }
    }

    /// <summary>
    /// A nearly invisible window over the first click's double-click area: a click on it hands the
    /// second click back to the companion.
    /// </summary>
    internal sealed class ClickCatcherForm : Form {
        private readonly Action caught;

        internal ClickCatcherForm(Rectangle area, Action onClick) {
            caught = onClick;
            FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true; StartPosition = FormStartPosition.Manual;
            BackColor = Color.Black; Opacity = 0.01; Bounds = area;
            MouseDown += delegate(object sender, MouseEventArgs e) { if (e.Button == MouseButtons.Left) caught(); };
        }

        protected override bool ShowWithoutActivation { get { return true; } }
    }
}
