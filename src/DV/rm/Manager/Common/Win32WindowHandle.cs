/*
 * Wraps a raw window handle as an IWin32Window so Windows Forms calls can accept it as an owner.
 */
using System;
using System.Windows.Forms;

namespace Obrotro.RedirectionManager
{
    public class Win32WindowHandle : IWin32Window
    {
        private IntPtr _hwnd;

        public Win32WindowHandle(IntPtr hwnd) => this._hwnd = hwnd;

        public IntPtr Handle => _hwnd;
    }
}
