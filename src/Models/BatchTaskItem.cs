/*
 * Defines one row of the bulk task grid. The rule fields are plain properties without
 * notification. Selection, status, details, latency and progress notify, so the grid follows a run
 * as it goes.
 */
using Avalonia.Media.Imaging;

namespace JalsaVio.Models
{
    /// <summary>
    /// 批量处理任务列表的一行
    /// </summary>
    public class BatchTaskItem : NotifyBase
    {
        /// <summary>
        /// New rows start ticked and waiting, so a freshly added rule is part of the next run.
        /// </summary>
        private bool _isSelected = true;
        private string _status = "等待中";
        private string _statusDetails = "";
        private string _latencyV = "";
        private double _progress;

        /// <summary>The rule number (SearchItem.ID), the key that groups save.</summary>
        public string RuleID { get; set; } = "";
        public string RuleRawContent { get; set; } = "";
        public string RuleName { get; set; } = "";
        public Bitmap? IconImage { get; set; }
        public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
        public string Status { get => _status; set => Set(ref _status, value); }
        public string StatusDetails { get => _statusDetails; set => Set(ref _statusDetails, value); }
        public string LatencyV { get => _latencyV; set => Set(ref _latencyV, value); }
        public double Progress { get => _progress; set => Set(ref _progress, value); }
    }
}
