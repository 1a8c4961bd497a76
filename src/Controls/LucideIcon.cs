using Avalonia.Controls;

namespace Cyvevio.DirScan.Controls;

/// <summary>Lucide 아이콘 geometry를 그리는 PathIcon. PathIcon의 템플릿을 그대로 쓴다.</summary>
public class LucideIcon : PathIcon
{
    protected override Type StyleKeyOverride => typeof(PathIcon);
}
