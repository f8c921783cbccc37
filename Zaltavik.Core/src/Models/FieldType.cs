namespace Zaltavik.Core.Models;

/// <summary>نوعِ مقدار یک فیلد در فرانتمتر.</summary>
public enum FieldType
{
    /// <summary>متن آزاد.</summary>
    Text,

    /// <summary>یکی از گزینه‌های مشخص.</summary>
    Choice,

    /// <summary>تاریخ.</summary>
    Date,

    /// <summary>عدد.</summary>
    Number,

    /// <summary>
    /// A field whose value holds secret data.
    /// </summary>
    Secret
}
