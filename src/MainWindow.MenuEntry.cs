/*
 * Declares a private record nested in the main window that bundles one menu entry's group title,
 * icon and section, submenu, display title, numeric id and raw content.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System.IO.Compression;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using JalsaVio;
using static JalsaVio.MainWindow;
using Avalonia.Platform;
using System.Text.Json;

namespace JalsaVio
{
    public partial class MainWindow : SukiUI.Controls.SukiWindow
    {
        /// <summary>
        /// Being a positional record, its seven properties are init-only after construction, and
        /// equality is generated by comparing all seven members.
        /// </summary>
        private record MenuEntry(string GroupTitle, Bitmap GroupIcon, string SubMenu, string DisplayTitle, int Id, string RawContent, string GroupSection);
    }
}
