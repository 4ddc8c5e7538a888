using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using WebLauncher.Diagnostics;
using WebLauncher.Localization;

namespace WebLauncher.Presence
{
    /// <summary>
    /// The launcher's way back onto the screen while no window exists.
    /// 
    /// Closing the launcher's window is not the same as closing the launcher.
    /// The icon is built up front but stays hidden until it is shown, so
    /// nothing appears on a run that never hid anything.
    /// </summary>
    public sealed class TrayIcon : IDisposable
    {
        private readonly NotifyIcon _icon;
        private readonly Icon _image;

        public TrayIcon(Action open, Action exit)
        {
            if (open == null)
            {
                throw new ArgumentNullException("open");
            }

            if (exit == null)
            {
                throw new ArgumentNullException("exit");
            }

            // Loaded before the NotifyIcon is built. This class owns the image and disposes it in
            // Dispose.
            _image = LoadIcon();

            _icon = new NotifyIcon();
            _icon.Icon = _image;

            // Tray text is limited to 63 characters; the launcher's own name
            // is the safe tooltip until a title is set.
            _icon.Text = TrayText.Tooltip(null);
            _icon.Visible = false;

            var menu = new ContextMenuStrip();

            var openItem = new ToolStripMenuItem(TrayText.Open(LangInfo.Lang));
            // The bold item marks the action a double-click performs.
            openItem.Font = new Font(openItem.Font, FontStyle.Bold);
            openItem.Click += delegate
            {
                open();
            };
            menu.Items.Add(openItem);

            var exitItem = new ToolStripMenuItem(TrayText.Exit(LangInfo.Lang));
            exitItem.Click += delegate
            {
                exit();
            };
            menu.Items.Add(exitItem);

            _icon.ContextMenuStrip = menu;

            // A double left-click also opens it; the bold first item makes
            // that the stated meaning.
            _icon.MouseDoubleClick += delegate(object sender, MouseEventArgs e)
            {
                // Only a left double-click opens the window; the right button is left to the
                // context menu.
                if (e.Button == MouseButtons.Left)
                {
                    open();
                }
            };
        }

        public void Show(string title)
        {
            SetTitle(title);
            _icon.Visible = true;
        }

        /// <summary>
        /// Keeps the tooltip current while the window is away.
        /// </summary>
        public void SetTitle(string title)
        {
            try
            {
                // Tooltip already clamps the text. The catch keeps any other failure away from the
                // caller.
                _icon.Text = TrayText.Tooltip(title);
            }
            catch (Exception error)
            {
                Log.Warn("tray: could not set the tooltip: " + error.Message);
            }
        }

        public void Hide()
        {
            _icon.Visible = false;
        }

        public void Dispose()
        {
            try
            {
                // Hidden first, so the icon leaves the tray even if a later step throws.
                _icon.Visible = false;

                var menu = _icon.ContextMenuStrip;
                // The menu was created by this class, so it is detached here and disposed
                // separately.
                _icon.ContextMenuStrip = null;

                _icon.Dispose();
                if (menu != null)
                {
                    menu.Dispose();
                }

                if (_image != null)
                {
                    _image.Dispose();
                }
            }
            catch (Exception error)
            {
                Log.Warn("tray: could not remove the icon: " + error.Message);
            }
        }

        /// <summary>
        /// App.ico is a build resource, so it is read as one. Falls back to
        /// the exe's own icon, and then to the stock application icon, so a
        /// missing file is never a crash at startup.
        /// </summary>
        private static Icon LoadIcon()
        {
            try
            {
                var resource = System.Windows.Application.GetResourceStream(
                    new Uri("pack://application:,,,/App.ico", UriKind.Absolute));

                if (resource != null)
                {
                    using (var stream = resource.Stream)
                    {
                        // Picks the frame that matches the system's small icon size from a
                        // multi-size .ico.
                        return new Icon(stream, SystemInformation.SmallIconSize);
                    }
                }
            }
            catch (Exception error)
            {
                Log.Warn("tray: App.ico could not be read: " + error.Message);
            }

            try
            {
                // Any failure here, including a null entry assembly, falls through to the stock
                // icon.
                var path = Assembly.GetEntryAssembly().Location;
                var fallback = Icon.ExtractAssociatedIcon(path);
                if (fallback != null)
                {
                    return fallback;
                }
            }
            catch (Exception error)
            {
                Log.Warn("tray: the exe's icon could not be read: " + error.Message);
            }

            // A clone, so Dispose releases this copy and not the shared SystemIcons instance.
            return (Icon)SystemIcons.Application.Clone();
        }
    }
}
