using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia.Media.Imaging;

namespace JalsaVio
{
    /// <summary>
    /// Change notification shared by the rows that the grids and lists bind.
    /// </summary>
    public abstract class NotifyBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>IP 列表的一行</summary>
    public class NetworkData : NotifyBase
    {
        private string _ip = "";
        private string _location = "";
        private string _latency = "";
        public string IP { get => _ip; set => Set(ref _ip, value); }
        public string Location { get => _location; set => Set(ref _location, value); }
        public string Latency { get => _latency; set => Set(ref _latency, value); }
    }

    /// <summary>域名列表的一行</summary>
    public class Domain_
    {
        public string Domain { get; set; } = "";
    }

    /// <summary>规则库搜索列表的一项：显示名、规则编号、规则原文和分组图标</summary>
    public class SearchItem
    {
        public string Text { get; set; } = "";
        public string ID { get; set; } = "";
        public string RawContent { get; set; } = "";
        public Bitmap? Icon { get; set; }

        /// <summary>
        /// Empty text matches every rule; otherwise the name or the rule's domains (field 3 of
        /// RawContent) must contain it, ignoring case.
        /// </summary>
        public bool Matches(string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return true;
            string[] parts = RawContent.Split('|');
            return Text.Contains(text.Trim(), System.StringComparison.OrdinalIgnoreCase)
                || (parts.Length > 3 && parts[3].Contains(text.Trim(), System.StringComparison.OrdinalIgnoreCase));
        }
    }
}
