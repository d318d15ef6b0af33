/*
 * Wraps a catalog Channel for display, with its number, name and a logo that can be assigned
 * later. Only Logo raises PropertyChanged, because number and name are read straight from the
 * fixed channel.
 */
using Avalonia.Media.Imaging;
using LorvoLin.Core.Catalog;
using System.ComponentModel;

namespace LorvoLin.App;

public sealed class ChannelItem : INotifyPropertyChanged
{
    private Bitmap? _logo;

    public ChannelItem(Channel channel) { Channel = channel; }

    public Channel Channel { get; }
    public long Number => Channel.Number;
    public string Name => Channel.Name;

    public Bitmap? Logo
    {
        get => _logo;
        set
        {
            _logo = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Logo)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
