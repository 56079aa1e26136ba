/*
 * Holds editor view state as properties that each call notify() whenever they are assigned, so
 * observers see every change, including the preview bytes and busy flags.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media.Imaging;

namespace Norvirex;

internal sealed class EdView : Observable {
    public string sheet { get; set { field = value; notify(); } }
    public string issueError { get; set { field = value; notify(); } }
    public bool offerLater { get; set { field = value; notify(); } }
    public string noVatText { get; set { field = value; notify(); } } = "";
    public bool more { get; set { field = value; notify(); } }

    /// <summary>
    /// preview and previewBusy are separate properties, so each assignment sends its own
    /// notification.
    /// </summary>
    public byte[] preview { get; set { field = value; notify(); } }
    public bool previewBusy { get; set { field = value; notify(); } }

    public string clientQuery { get; set { field = value; notify(); } } = "";
}
