namespace Cyvevio.DirScan.DesignData;

/// <summary>디자이너 미리보기용 DataContext.</summary>
public static class DesignSamples
{
    public static ViewModels.RunViewModel RunViewModel =>
        new(new Services.Collector(new Services.Erp.NullSessionProvider()), startTimer: false);
}
