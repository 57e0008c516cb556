using System;
using System.Collections.Generic;
using System.Windows;

namespace DalraRel.Utilities
{
    public static class WindowHelper
    {
        private static readonly Dictionary<Type, Window> OpenWindows = new Dictionary<Type, Window>();

        /// <summary>
        /// Shows a window of T as a dialog, one at a time: when one is already open it is activated instead.
        /// </summary>
        public static void ShowSingleDialog<T>(Window owner) where T : Window, new()
        {
            if (OpenWindows.TryGetValue(typeof(T), out Window open))
            {
                if (open.WindowState == WindowState.Minimized)
                    open.WindowState = WindowState.Normal;
                open.Activate();
                return;
            }

            T window = new T();
            if (owner != null)
                window.Owner = owner;
            OpenWindows[typeof(T)] = window;
            window.Closed += (sender, e) => OpenWindows.Remove(typeof(T));
            window.ShowDialog();
        }
    }
}
