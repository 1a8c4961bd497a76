using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Cyvevio.DirScan.Models;

namespace Cyvevio.DirScan.Converters;

/// <summary>테이블 진행 상태 → 점 색.</summary>
public sealed class ProgressBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        TableProgressStatus.Running => Brushes.DodgerBlue,
        TableProgressStatus.Done => Brushes.SeaGreen,
        TableProgressStatus.Failed => Brushes.IndianRed,
        _ => Brushes.LightGray,
    };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>테이블 진행 상태 → 한국어 상태 글.</summary>
public sealed class ProgressStatusTextConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        TableProgressStatus.Running => "수집 중",
        TableProgressStatus.Done => "완료",
        TableProgressStatus.Failed => "실패",
        _ => "대기",
    };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>테이블 진행 상태 → 완료 여부.</summary>
public sealed class ProgressStatusCompleteConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is TableProgressStatus.Done;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>테이블 진행 상태 → 상태 글 색.</summary>
public sealed class ProgressTextBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        TableProgressStatus.Done => Brushes.SeaGreen,
        TableProgressStatus.Failed => Brushes.IndianRed,
        _ => Brushes.Gray,
    };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
