namespace Cpq.Core;

/// <summary>Корневые папки продукта на машине пользователя.</summary>
public static class ProductDirs
{
    /// <summary>%LocalAppData%\PlatformaCPQ — общий корень: CadDesktop, Autopilot, WebDavDrive, SolidWorksAddin…</summary>
    public static string LocalAppData =>
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PlatformaCPQ");
}
