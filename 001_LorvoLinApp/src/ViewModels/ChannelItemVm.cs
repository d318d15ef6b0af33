using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia.Media.Imaging;

namespace LorvoLin.App.ViewModels
{
    /// <summary>
    /// Item unificado para la lista de canales, sea en vivo, película o serie.
    ///
    /// <para><see cref="Logo"/> es propiedad observable porque la carátula se
    /// resuelve después de cargar la lista y llega cuando llega.</para>
    /// </summary>
    public sealed class ChannelItemVm : INotifyPropertyChanged
    {
        public required string Name { get; init; }
        public required string Subtitle { get; init; }
        public required string PlayUrl { get; init; }
        public string? LogoUrl { get; init; }

        /// <summary><c>null</c> cuando todavía no llegó.</summary>
        private Bitmap? _logo;
        public Bitmap? Logo
        {
            get => _logo;
            set { _logo = value; OnPropertyChanged(); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
