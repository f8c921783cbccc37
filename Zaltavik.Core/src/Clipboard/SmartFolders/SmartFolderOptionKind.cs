namespace Zaltavik.Core.Clipboard.SmartFolders;

/// <summary>نوعِ یک گزینهٔ قابل تنظیم یک فولدر هوشمند.</summary>
public enum SmartFolderOptionKind
{
    /// <summary>روشن/خاموش.</summary>
    Toggle,

    /// <summary>عدد در محدودهٔ معلوم.</summary>
    Number,

    /// <summary>یکی از گزینه‌های مشخص (ComboBox).</summary>
    Choice
}
